/*
 * Builds SOAP 1.1 envelopes as plain strings for ABRASF 2.03 NFS-e operations. Each builder puts
 * the ABRASF request XML (xmlBody) inside a CDATA section of an operation element, so the service
 * receives it as text, not as child elements; xmlBody must therefore not contain "]]>". The
 * tempuri.org layouts carry a cabecalho with versaoCab and versaoDados, placed in the Body for
 * cancel and query and in the Header for batch submission. The nfse.abrasf.org.br layouts carry
 * none. Most builders first strip the UTF-8 declaration and the default ABRASF namespace from
 * xmlBody.
 */
using Garlerex.Util;
using System.Text;


namespace Garlerex.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Classe para criação do envelope SOAP
    /// </summary>
    class CriaEnvelopeSoap
    {
        /// <summary>
        /// Cancel layout: an empty Header, then a cabecalho as the first child of Body, ahead of
        /// CancelarNfse. Both versions default to "2.03".
        /// </summary>
        internal string CriarEnvelopeSoapCancelarNFSe(string xmlBody, string versaoCab = "2.03", string versaoDados ="2.03")
        {
            StringBuilder stringRetorno = new StringBuilder();
            // The opening tag is written with Append, so it shares a line with the Header tag; the
            // line breaks carry no meaning.
            stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://tempuri.org/\">");
            stringRetorno.AppendLine("<soapenv:Header>");
            stringRetorno.AppendLine("</soapenv:Header>");
            stringRetorno.AppendLine("<soapenv:Body>");
            stringRetorno.AppendLine("<nfse:cabecalho versao=\"" + versaoCab + "\">");
            stringRetorno.AppendLine("<nfse:versaoDados>" + versaoDados + "</nfse:versaoDados>");
            stringRetorno.AppendLine("</nfse:cabecalho>");
            stringRetorno.AppendLine("<nfse:CancelarNfse>");
            // Only the exact text <?xml version="1.0" encoding="UTF-8"?> is removed; a declaration
            // with other spacing, quotes or case stays. The namespace is removed together with its
            // leading space, so an opening tag ending in that attribute becomes a bare tag.
            stringRetorno.AppendLine("<nfse:xmlEnvio><![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]></nfse:xmlEnvio>");
            stringRetorno.AppendLine("</nfse:CancelarNfse>");
            stringRetorno.AppendLine("</soapenv:Body>");
            stringRetorno.AppendLine("</soapenv:Envelope>");
            return stringRetorno.ToString();
        }

        /// <summary>
        /// Municipality codes 3550407 and 3506003 (Bauru) have a layout here; any other code
        /// returns an empty string, which callers would send as an empty request. Unlike the other
        /// builders, the body goes into CDATA without stripping the declaration or namespace.
        /// </summary>
        internal string CriarEnvelopeSoapConsultarNfseServicoPrestado(string xmlBody, string cdMunicipio, string versaoCab = "2.03", string versaoDados = "2.03")
        {
            StringBuilder stringRetorno = new StringBuilder();

            // Matching is by exact string, so a code with surrounding spaces matches no case.
            switch (cdMunicipio)
            {
                case "3550407":    // S.J.R.PRETO / SP
                    // Uses tempuri.org with the ConsultarNfse operation and the cabecalho inside
                    // Body, as the other tempuri query layouts do.
                    stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://tempuri.org/\">");
                    stringRetorno.AppendLine("<soapenv:Header>");
                    stringRetorno.AppendLine("</soapenv:Header>");
                    stringRetorno.AppendLine("<soapenv:Body>");
                    stringRetorno.AppendLine("<nfse:cabecalho versao=\"" + versaoCab + "\">");
                    stringRetorno.AppendLine("<nfse:versaoDados>" + versaoDados + "</nfse:versaoDados>");
                    stringRetorno.AppendLine("</nfse:cabecalho>");
                    stringRetorno.AppendLine("<nfse:ConsultarNfse>");
                    stringRetorno.AppendLine("<nfse:xmlEnvio><![CDATA[" + xmlBody + "]]></nfse:xmlEnvio>");
                    stringRetorno.AppendLine("</nfse:ConsultarNfse>");
                    stringRetorno.AppendLine("</soapenv:Body>");
                    stringRetorno.AppendLine("</soapenv:Envelope>");
                    break;
                case "3506003":    // BAURU / SP
                    // No cabecalho here, so versaoCab and versaoDados are ignored. The unprefixed
                    // xml element is in no namespace, because the envelope declares only prefixed
                    // ones.
                    stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
                    stringRetorno.Append("<soapenv:Header/>");
                    stringRetorno.Append("<soapenv:Body>");
                    stringRetorno.Append("<nfse:consultarNfseServicoPrestado>");
                    stringRetorno.Append("<xml><![CDATA[" + xmlBody + "]]></xml>");
                    stringRetorno.Append("</nfse:consultarNfseServicoPrestado>");
                    stringRetorno.Append("</soapenv:Body>");
                    stringRetorno.Append("</soapenv:Envelope>");
                    break;
            }
            // Empty when no case matched.
            return stringRetorno.ToString();
        }

        /// <summary>
        /// Same shape as the cancel envelope, with ConsultarLoteRps as the operation.
        /// </summary>
        internal string CriarEnvelopeSoapConsulta(string xmlBody, string versaoCab = "2.03", string versaoDados ="2.03")
        {
            StringBuilder stringRetorno = new StringBuilder();
            stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://tempuri.org/\">");
            stringRetorno.AppendLine("<soapenv:Header>");
            stringRetorno.AppendLine("</soapenv:Header>");
            stringRetorno.AppendLine("<soapenv:Body>");
            stringRetorno.AppendLine("<nfse:cabecalho versao=\"" + versaoCab + "\">");
            stringRetorno.AppendLine("<nfse:versaoDados>" + versaoDados + "</nfse:versaoDados>");
            stringRetorno.AppendLine("</nfse:cabecalho>");
            stringRetorno.AppendLine("<nfse:ConsultarLoteRps>");
            stringRetorno.AppendLine("<nfse:xmlEnvio><![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]></nfse:xmlEnvio>");
            stringRetorno.AppendLine("</nfse:ConsultarLoteRps>");
            stringRetorno.AppendLine("</soapenv:Body>");
            stringRetorno.AppendLine("</soapenv:Envelope>");
            return stringRetorno.ToString();
        }

        /// <summary>
        /// Função para criar o envelope SOAP de envio de lote de RPS para NFSe (Assíncrono).
        /// </summary>
        /// <param name="xmlBody"></param>
        /// <param name="versaoCab"></param>
        /// <param name="versaoDados"></param>
        /// <returns></returns>
        internal string CriarEnvelopeSoapRecepciona(string xmlBody, string versaoCab = "2.03", string versaoDados ="2.03")
        {
            StringBuilder stringRetorno = new StringBuilder();
            // Here the cabecalho goes in the SOAP Header. The tem prefix is bound to the same
            // tempuri.org URI that other builders bind to nfse, so the qualified names are
            // equivalent.
            stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">");
            stringRetorno.AppendLine("<soapenv:Header>"); 
            stringRetorno.AppendLine("<tem:cabecalho versao=\"" + versaoCab + "\">"); 
            stringRetorno.AppendLine("<tem:versaoDados>" + versaoDados + "</tem:versaoDados>"); 
            stringRetorno.AppendLine("</tem:cabecalho>");
            stringRetorno.AppendLine("</soapenv:Header>"); 
            stringRetorno.AppendLine("<soapenv:Body>"); 
            stringRetorno.AppendLine("<tem:RecepcionarLoteRps>"); 
            // The same declaration and namespace stripping as the cancel builder.
            stringRetorno.AppendLine("<tem:xmlEnvio><![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]></tem:xmlEnvio>");
            stringRetorno.AppendLine("</tem:RecepcionarLoteRps>"); 
            stringRetorno.AppendLine("</soapenv:Body>"); 
            stringRetorno.AppendLine("</soapenv:Envelope>");
            return stringRetorno.ToString();
        }

        /// <summary>
        /// Função para criar o envelope SOAP de envio de lote de RPS para NFSe (Síncrono).
        /// </summary>
        /// <param name="xmlBody"></param>
        /// <param name="versaoCab"></param>
        /// <param name="versaoDados"></param>
        /// <returns></returns>
        internal string CriarEnvelopeSoapEnviarLoteRpsSincrono(string xmlBody, string versaoCab = "2.03", string versaoDados = "2.03")
        {
            StringBuilder stringRetorno = new StringBuilder();
            // Same content as the RecepcionarLoteRps layout but with EnviarLoteRpsSincrono, and
            // written with Append only, so the envelope is a single line.
            stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:tem=\"http://tempuri.org/\">");
            stringRetorno.Append("<soapenv:Header>");
            stringRetorno.Append("<tem:cabecalho versao=\"" + versaoCab + "\">");
            stringRetorno.Append("<tem:versaoDados>" + versaoDados + "</tem:versaoDados>");
            stringRetorno.Append("</tem:cabecalho>");
            stringRetorno.Append("</soapenv:Header>");
            stringRetorno.Append("<soapenv:Body>");
            stringRetorno.Append("<tem:EnviarLoteRpsSincrono>");
            stringRetorno.Append("<tem:xmlEnvio>");
            stringRetorno.Append("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]>");
            stringRetorno.Append("</tem:xmlEnvio>");
            stringRetorno.Append("</tem:EnviarLoteRpsSincrono>");
            stringRetorno.Append("</soapenv:Body>");
            stringRetorno.Append("</soapenv:Envelope>");
            return stringRetorno.ToString();
        }

        /// <summary>
        /// Função para criar o envelope SOAP de envio de lote de RPS para NFSe (Síncrono),
        /// usado na prefeitura de S.J.R.Preto.
        /// </summary>
        /// <param name="xmlBody"></param>
        /// <param name="versaoCab"></param>
        /// <param name="versaoDados"></param>
        /// <returns></returns>
        internal string CriarEnvelopeSoaprecepcionarLoteRpsSincrono(string xmlBody, string versaoCab = "2.03", string versaoDados = "2.03")
        {
            StringBuilder stringRetorno = new StringBuilder();
            // nfse.abrasf.org.br layout with no cabecalho: versaoCab and versaoDados are accepted
            // but never written. The operation name starts in lower case and the CDATA sits in an
            // unprefixed xml element.
            stringRetorno.Append("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:nfse=\"http://nfse.abrasf.org.br\">");
            stringRetorno.Append("<soapenv:Header/>");
            stringRetorno.Append("<soapenv:Body>");
            stringRetorno.Append("<nfse:recepcionarLoteRpsSincrono>");
            stringRetorno.Append("<xml>");
            stringRetorno.Append("<![CDATA[" + xmlBody.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace(" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"", "") + "]]>");
            stringRetorno.Append("</xml>");
            stringRetorno.Append("</nfse:recepcionarLoteRpsSincrono>");
            stringRetorno.Append("</soapenv:Body>");
            stringRetorno.Append("</soapenv:Envelope>");
            return stringRetorno.ToString();
        }
    }
}
