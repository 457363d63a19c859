/*
 * Queries the NFS-e notes issued by a service provider (prestador) through an ABRASF 2.03 web
 * service. ConsultarNfseServicoPrestado203 trims its inputs and resolves a certificate when none
 * is named. It then checks the license and the parameters, builds a
 * ConsultarNfseServicoPrestadoEnvio request, validates it against the 2.03 schema, and only then
 * calls Servicos.ConsultarNfseServicoPrestado. TrataRetornoConsultarNfseServicoPrestado203 turns
 * the raw reply into a pipe-joined note list, a pipe-joined code/message list and a cancellation
 * time. Results travel through out parameters, with cStat and msgResultado overwritten by each
 * step in turn.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using Garlerex.Util;

namespace Garlerex.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Classe para consultar notas de serviço prestado de uma prefeitura com o layout padrão ABRASF, versão 2.03.
    /// </summary>
    public class ConsultaNfseServicoPrestado203
    {
        #region "Métodos ConsultarNfseServicoPrestado203"

        /// <summary>
        /// Returns false when the certificate lookup, license, parameter check or schema validation
        /// fails. Returns true once the web service has been called, even if the reply could not be
        /// parsed; in that case cStat is -11, otherwise cStat and msgResultado hold what the
        /// service call left.
        /// </summary>
        public bool ConsultarNfseServicoPrestado203(string cdMunicipio, string certificado, int tpAmbiente,
                                                      out string xmlEnviadoWs, out int cStat, out string msgResultado,
                                                      string CNPJCPFPrestador, string IMPrestador, out string listaMensagemRetorno, out string sNFSeXML,
                                                      out string dhCancelamento, string nrNFSe, out string CodVerificacao, string versaoXML, out string xmlResposta, string proxy, string usuario, string senha, string licenca)
        {
            // All out parameters get a value first, so every early return leaves them defined:
            // empty strings and cStat 0.
            xmlEnviadoWs = "";
            msgResultado = "";
            CodVerificacao = "";
            listaMensagemRetorno = "";
            cStat = 0;
            dhCancelamento = "";
            xmlResposta = "";
            sNFSeXML = "";

            certificado = certificado.Trim();
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            licenca = licenca.Trim();

            // An empty name means a certificate is taken from PegaCertRepositorX509Store. A cStat
            // of -1 from it ends the call with its message; otherwise the certificate's Subject
            // becomes the name passed on to the service.
            if (string.IsNullOrEmpty(certificado))
            {
                X509Certificate2 certificado2 = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, certificado);
                if (cStat == -1)
                    return false;

                certificado = certificado2.Subject;
                certificado2 = null;
            }

            // The license is checked before the parameters, so a bad license is reported even when
            // parameters are also wrong. Only this failure gets the prefix added below.
            if (!ValidaLicenca.ValidarLicenca(licenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeConsultaLoteRPS_V2: " + msgResultado;
                return false;
            }

            // The validator returns true on failure, so true here means stop; it has already set
            // cStat -5 and the message.
            if (ValidaConsultarNfseServicoPrestado203("NFSeConsultaLoteRPS_V2:", tpAmbiente, CNPJCPFPrestador, ref msgResultado, ref cStat, versaoXML, nrNFSe))
                return false;

            StringBuilder xmlXSD = new StringBuilder();
            xmlXSD.Append("<ConsultarNfseServicoPrestadoEnvio>");
            xmlXSD.Append("<Prestador><CpfCnpj>");
            // Validation guarantees a length of 14 or 11, so exactly one of Cnpj (14 digits) or
            // Cpf (11) is written. Values are concatenated without XML escaping, so they must hold
            // no markup characters.
            if (CNPJCPFPrestador.Length == 14)
                xmlXSD.Append("<Cnpj>" + CNPJCPFPrestador + "</Cnpj>");
            else if (CNPJCPFPrestador.Length == 11)
                xmlXSD.Append("<Cpf>" + CNPJCPFPrestador + "</Cpf>");
            xmlXSD.Append("</CpfCnpj>");
            // InscricaoMunicipal is optional and is left out when empty.
            if (!string.IsNullOrEmpty(IMPrestador))
                xmlXSD.Append("<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>");
            xmlXSD.Append("</Prestador>");
            if (!string.IsNullOrEmpty(nrNFSe))
                xmlXSD.Append("<NumeroNfse>" + nrNFSe + "</NumeroNfse>");
            // Only page 1 is ever requested.
            xmlXSD.Append("<Pagina>1</Pagina>");
            xmlXSD.Append("</ConsultarNfseServicoPrestadoEnvio>");
            xmlEnviadoWs = xmlXSD.ToString();

            // BaseDirectory normally ends with a separator, which GetDirectoryName strips:
            // "C:\app\" gives "C:\app", so the schema path becomes
            // "C:\app\NFSe_Util\NFSe_Schemas\2.03\nfse_v2-03-2016.xsd".
            string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            string pathSchema = path + "\\NFSe_Util\\NFSe_Schemas\\2.03\\nfse_v2-03-2016.xsd";

            // On schema failure, false is returned with ValidaXMLSchema's own msgResultado and
            // cStat, while xmlEnviadoWs still holds the rejected request.
            if (ManipulaXML.ValidaXMLSchema(pathSchema, "http://www.abrasf.org.br/nfse.xsd", xmlEnviadoWs, out msgResultado, out cStat))
            {
                Servicos servicos = new Servicos();

                //Chama o método do webservice 
                xmlResposta = servicos.ConsultarNfseServicoPrestado(cdMunicipio, certificado, tpAmbiente, xmlEnviadoWs, versaoXML, out cStat, out msgResultado, proxy, usuario, senha, licenca);

                // Trata o retorno da consulta
                if (TrataRetornoConsultarNfseServicoPrestado203(xmlResposta, out sNFSeXML, out listaMensagemRetorno, out dhCancelamento))
                {
                    // The parser returns true only when the reply could not be loaded, so -11
                    // replaces the cStat set by the service call.
                    msgResultado = "Erro ao tratar retonor do webservice";
                    cStat = -11;
                }
                return true;
            }
            else
                return false;
        }
        #endregion

        #region "Métodos Auxiliares"

        /// <summary>
        /// Rotina de valiação dos dados antes de enviar para o webservice
        /// </summary>
        private bool ValidaConsultarNfseServicoPrestado203(string NOME_FUNCAO, int tpAmbiente, string CNPJCPFPrestador, ref string msgResultado, ref int cStat, string versaoXML, string nrNFSe)
        {
            // Checks stop at the first failure, in this order: environment, document length,
            // versaoXML, nrNFSe. For example, tpAmbiente 3 gives cStat -5 and a message ending in
            // "(3).".
            if (!((tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO) || (tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO)))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida (" + tpAmbiente + ").";
                return true;
            }
            else if (!((CNPJCPFPrestador.Length == 14) || (CNPJCPFPrestador.Length == 11)))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }
            else if (string.IsNullOrEmpty(versaoXML))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sVersao' não foi informado.";
                return true;
            }
            else if (string.IsNullOrEmpty(nrNFSe))
            {
                // Because nrNFSe is required here, every request that passes validation carries a
                // NumeroNfse element.
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sNrNota' não foi informado.";
                return true;
            }


            // False means every check passed.
            return false;


        }

        /// <summary>
        /// Returns true only when the response cannot be loaded as XML. Several issued notes are
        /// joined with "|", and every message becomes "Codigo|Mensagem", so a list of two alerts
        /// reads "C1|M1|C2|M2".
        /// </summary>
        private bool TrataRetornoConsultarNfseServicoPrestado203(string XMLret, out string listaNFSe, out string listaMensagemRetorno, out string dhCancelamento)
        {
            listaNFSe = "";
            listaMensagemRetorno = "";

            // A SOAP reply is reduced to the content of ConsultarNfseResult before parsing. The
            // case-sensitive test means a reply without the text "Envelope" is parsed as it is.
            if (XMLret.IndexOf("Envelope") > -1)
            {
                XMLret = ManipulaXML.RemoveEnvelope(XMLret, "ConsultarNfseResult");
            }

            StringBuilder conv = new StringBuilder();

            // The cancellation time is read by text search on the raw reply, before and
            // independently of LoadXml.
            dhCancelamento = ManipulaXML.BuscaConteudoTag(XMLret, "DataHora", "Confirmacao");
            try
            {

                XmlDocument xmldoc = new XmlDocument();
                // With no resolver, LoadXml fetches no external DTD or entity.
                xmldoc.XmlResolver = null;
                xmldoc.LoadXml(XMLret);
                System.Xml.XmlNodeList nfse2;

                //Pegar Informações das NFSe convertidas
                nfse2 = xmldoc.GetElementsByTagName("CompNfse");

                conv.Clear();
                // GetElementsByTagName matches the qualified name, so a prefixed element such as
                // ns2:CompNfse is not found here, unlike the local-name() queries below.
                foreach (System.Xml.XmlElement el1 in nfse2)
                {
                    // Items are separated by "|", so two notes give "n1|n2".
                    if (conv.Length > 0)
                        conv.Append("|");
                    // InnerXml keeps the children of CompNfse without the CompNfse tag itself.
                    conv.Append(el1.InnerXml);
                }
                // With no CompNfse in the reply, listaNFSe stays empty.
                if (nfse2.Count > 0)
                    listaNFSe = conv.ToString();

                //Pegar Informações de Alertas Retornados pela Prefeitura
                nfse2 = null;
                // Alerts, general messages and batch errors are all appended to the same list in
                // this order, each message of each list read, each group joined to what came
                // before with "|".
                nfse2 = xmldoc.SelectNodes("//*[local-name()='ListaMensagemAlertaRetorno']/*");

                // conv still holds the note list, so it is cleared before each message group.
                conv.Clear();
                foreach (System.Xml.XmlElement el1 in nfse2)
                {
                    if (conv.Length > 0)
                        conv.Append("|");
                    // Codigo and Mensagem are searched only inside this element's own markup,
                    // scoped by its local name.
                    conv.Append(ManipulaXML.BuscaConteudoTag(el1.OuterXml, "Codigo", el1.LocalName) +
                                  "|" + ManipulaXML.BuscaConteudoTag(el1.OuterXml, "Mensagem", el1.LocalName));
                }
                if (nfse2.Count > 0)
                {
                    if (listaMensagemRetorno.Length > 0)
                    {
                        listaMensagemRetorno = listaMensagemRetorno + "|" + conv.ToString();
                    }
                    else
                        listaMensagemRetorno = conv.ToString();
                }

                //Pegar Informações de Retorno gerais e Erros pela Prefeitura
                nfse2 = null;
                nfse2 = xmldoc.SelectNodes("//*[local-name()='ListaMensagemRetorno']/*");

                conv.Clear();
                foreach (System.Xml.XmlElement el1 in nfse2)
                {
                    if (conv.Length > 0)
                        conv.Append("|");
                    conv.Append(ManipulaXML.BuscaConteudoTag(el1.OuterXml, "Codigo", el1.LocalName) +
                                  "|" + ManipulaXML.BuscaConteudoTag(el1.OuterXml, "Mensagem", el1.LocalName));
                }
                if (nfse2.Count > 0)
                {
                    if (listaMensagemRetorno.Length > 0)
                    {
                        // Example: alerts "A1|M1" followed by general messages "E1|X" give
                        // "A1|M1|E1|X".
                        listaMensagemRetorno = listaMensagemRetorno + "|" + conv.ToString();
                    }
                    else
                        listaMensagemRetorno = conv.ToString();
                }

                //Pegar Informações de Erros Retornados pela Prefeitura
                nfse2 = null;
                nfse2 = xmldoc.SelectNodes("//*[local-name()='ListaMensagemRetornoLote']/*");

                conv.Clear();
                foreach (System.Xml.XmlElement el1 in nfse2)
                {
                    if (conv.Length > 0)
                        conv.Append("|");
                    conv.Append(ManipulaXML.BuscaConteudoTag(el1.OuterXml, "Codigo", el1.LocalName) +
                                  "|" + ManipulaXML.BuscaConteudoTag(el1.OuterXml, "Mensagem", el1.LocalName));
                }
                if (nfse2.Count > 0)
                {
                    if (listaMensagemRetorno.Length > 0)
                    {
                        listaMensagemRetorno = listaMensagemRetorno + "|" + conv.ToString();
                    }
                    else
                        listaMensagemRetorno = conv.ToString();
                }
            }
            catch (Exception)
            {
                // Any exception here returns true, leaving the out values as far as they had been
                // filled.
                return true;
            }

            // False means the reply was loaded and all lists were read.
            return false;
        }



        #endregion
    }


}
