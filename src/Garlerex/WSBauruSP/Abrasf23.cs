/*
 * SOAP client for three ABRASF operations. Each one sends the request XML as a single string
 * parameter and returns the string from the return element. Because that XML travels as string
 * content, the serializer escapes it as text. Every request passes through EnderecoWS.Ajustar, so
 * GARLEREX_URL_WS can replace the scheme, host and port while keeping the path.
 */
using System;
using System.Net;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;
using Garlerex.Util;

namespace Garlerex.WSBauruSP
{
    /// <summary>
    /// Cliente do webservice ABRASF 2.03 da Prefeitura de Bauru. Cada operação recebe o XML da
    /// requisição e devolve o XML da resposta.
    /// </summary>
    [WebServiceBinding(Name = "Abrasf23SoapBinding", Namespace = "http://nfse.abrasf.org.br")]
    internal class Abrasf23 : SoapHttpClientProtocol
    {
        internal Abrasf23()
        {
            this.Url = "https://tributario.bauru.sp.gov.br/services/Abrasf23";
        }

        protected override WebRequest GetWebRequest(Uri uri)
        {
            // Every Invoke builds its request here, so the redirect covers all three operations.
            return base.GetWebRequest(new Uri(EnderecoWS.Ajustar(uri.AbsoluteUri)));
        }

        /// <summary>
        /// Wrapped style places the xml parameter inside an element named after the operation in
        /// the nfse.abrasf.org.br namespace. Unqualified form leaves the xml and return elements
        /// without a namespace.
        /// </summary>
        [SoapDocumentMethod("http://nfse.abrasf.org.br/Abrasf23/cancelarNfse", RequestNamespace = "http://nfse.abrasf.org.br", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string cancelarNfse([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            // results[0] is the return element's content, since the operation has no out
            // parameters.
            object[] results = this.Invoke("cancelarNfse", new object[] { xml });
            return (string)results[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/Abrasf23/recepcionarLoteRps", RequestNamespace = "http://nfse.abrasf.org.br", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string recepcionarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            object[] results = this.Invoke("recepcionarLoteRps", new object[] { xml });
            return (string)results[0];
        }

        [SoapDocumentMethod("http://nfse.abrasf.org.br/Abrasf23/consultarLoteRps", RequestNamespace = "http://nfse.abrasf.org.br", ResponseNamespace = "http://nfse.abrasf.org.br", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string consultarLoteRps([XmlElement(Form = XmlSchemaForm.Unqualified)] string xml)
        {
            object[] results = this.Invoke("consultarLoteRps", new object[] { xml });
            return (string)results[0];
        }
    }
}
