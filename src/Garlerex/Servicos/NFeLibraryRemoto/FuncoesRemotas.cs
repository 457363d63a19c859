/*
 * SOAP client that sends a license, product, environment and CNPJ to the ValidarLicenca operation
 * and returns its integer answer and message. Every request URL passes through EnderecoWS.Ajustar,
 * so GARLEREX_URL_WS can redirect it.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using Garlerex.Util;

namespace Garlerex.Servicos.NFeLibraryRemoto
{
    /// <summary>
    /// Cliente do webservice de licenças da Garlerex.
    /// </summary>
    [WebServiceBinding(Name = "FuncoesRemotasSoap", Namespace = "http://tempuri.org/")]
    internal class FuncoesRemotas : SoapHttpClientProtocol
    {
        internal FuncoesRemotas()
        {
            this.Url = "https://licenca.garlerex.com.br/NFeLibraryRemoto/FuncoesRemotas.asmx";
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            // Every Invoke call creates its request here, so the redirect applies to all
            // operations.
            return base.GetWebRequest(new Uri(EnderecoWS.Ajustar(uri.AbsoluteUri)));
        }

        [SoapDocumentMethod("http://tempuri.org/ValidarLicenca", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public int ValidarLicenca(string licenca, string produto, int tpAmbiente, bool ambienteHomologacao, string CNPJ, out string msgResultado)
        {
            // In the wrapped style, results[0] holds the return value and the out parameters
            // follow in order, so results[1] is msgResultado.
            object[] results = this.Invoke("ValidarLicenca", new object[] { licenca, produto, tpAmbiente, ambienteHomologacao, CNPJ });
            msgResultado = (string)results[1];
            return (int)results[0];
        }
    }
}
