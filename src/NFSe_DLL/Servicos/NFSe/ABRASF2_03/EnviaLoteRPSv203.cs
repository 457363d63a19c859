/*
 * Sends a lot of RPS read from an XML file to a municipal ABRASF 2.03 webservice in the
 * asynchronous form, where the reply carries a receipt date and protocol rather than the issued
 * notes. The public method runs a fixed chain: licence check, certificate lookup when none is
 * named, input checks, reading and screening the file, signing, schema validation, the webservice
 * call, then reading the reply with TrataRetornoRPSv203Assin and writing files. A step that fails
 * returns an empty string, with cdResultado and msgResultado set by that step. A completed call
 * returns the raw reply.
 */
using Garlerex;
using Garlerex.Util;
using NFSe_Util;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using static Garlerex.Util.ValidaLicenca;

namespace NFSe_DLL.Servicos.NFSe.ABRASF2_03
{
    public class EnviaLoteRPSv203
    {
        #region EnviarLoteRPSv203Assic

        /// <summary>
        /// Returns the webservice reply exactly as received, and the outputs carry the meaning.
        /// cdResultado ends as 5000 when the reply has a receipt date or protocol and -7 when it
        /// has neither. It keeps an earlier step's code when the chain stops before that point.
        /// </summary>
        public string EnviarLoteRPSv203Assinc(string cdMunicipio, string certificado, int tpAmbiente, string versaoDados, string arquivoEntrada, string arquivoResposta, out int cdResultado, out string msgResultado, string CNPJPrestador, out string nrLote, out string dtRecebimento, out string protocolo, out string listaMensagemRetorno, out string msgResultGravacao, out int cStatGravacao, string proxy, string usuario, string senha, string licencaDll)
        {
            NFSe_Util.Util assinaDocsXMLDSig = new NFSe_Util.Util();

            cdResultado = 0;
            dtRecebimento = "";
            listaMensagemRetorno = "";
            msgResultado = "";
            protocolo = "";
            nrLote = "";
            msgResultGravacao = "";
            cStatGravacao = 0;

            arquivoEntrada = arquivoEntrada.Trim();
            licencaDll = licencaDll.Trim();
            certificado = certificado.Trim();
            CNPJPrestador = TrataDados.TratarCNPJCPF(CNPJPrestador);

            if (!ValidaLicenca.ValidarLicenca(licencaDll, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cdResultado, true, CNPJPrestador))
            {
                msgResultado = "NFSeEnviaLoteRPSv203:  " + msgResultado;
                return "";
            }

            // An empty certificate name makes the method pick one from the certificate store and
            // use its Subject from then on, for both signing and the call. A store lookup
            // reporting -1 ends the call.
            if (string.IsNullOrEmpty(certificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 LocalCert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cdResultado, certificado);
                if (cdResultado == -1)
                    return "";

                certificado = LocalCert.Subject;
            }


             // Returns true when the input is invalid; cdResultado is then -5.
             if (ValidaRPSv203Assinc("NFSeEnviaLoteRPSv203: ", arquivoEntrada, arquivoResposta, tpAmbiente, ref msgResultado))
             {
                cdResultado = -5;
                return "";
             }

            string msgDados = File.ReadAllText(arquivoEntrada);

            // This is a plain substring test, so the word Signature anywhere in the file, even
            // inside text content, gets the file rejected with -4.
            if (msgDados.Contains("Signature"))                       
            {                                                        
                cdResultado = -4;                                   
                msgResultado = "O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio";
                return "";                                         
            }                                                       
            else if (!msgDados.Contains("<EnviarLoteRpsEnvio"))                       
            {                                                        
                cdResultado = -4;                                   
                msgResultado = "O arquivo XML informado não é válido. Favor gerar novamente o XML antes de realizar o envio";
                return "";                                         
            }                                                        


            string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            string pathSchema = path + @"\NFSe_Util\NFSe_Schemas\2.03\nfse_v2-03-2016.xsd";

            //GERAR ASSINATURA E VALIDAR
            msgDados = assinaDocsXMLDSig.Assinar(msgDados, "", "", certificado, out cdResultado, out msgResultado);

            // Signing counts as successful only when the signer reports 5300. Any other code and
            // its message are passed back unchanged.
            if (cdResultado != 5300)
            {
                //Deu erro em relação a assinatura digital
                return "";
            }


            // The schema check runs on the signed text, so it validates the document exactly as it
            // will be sent.
            if (!ManipulaXML.ValidaXMLSchema(pathSchema, "http://www.abrasf.org.br/nfse.xsd", msgDados, out msgResultado, out cdResultado))
            {
                return "";
            }


            Garlerex.Servicos.NFSe.ABRASF2_03.Servicos servico = new Garlerex.Servicos.NFSe.ABRASF2_03.Servicos();

            // This call sets cdResultado and msgResultado, which stand until the reply is judged
            // below. An empty reply is replaced by -6.
            string retRPS = servico.NFSerecepcaoRps(cdMunicipio, msgDados, out msgResultado, out cdResultado, certificado, versaoDados, tpAmbiente, proxy, usuario, senha, licencaDll);
            
            if (string.IsNullOrEmpty(retRPS))
            {
                cdResultado = -6;
                msgResultado = "Webservice não respondeu.";
                return "";
            }

            // A reply that is not XML keeps the call's own cdResultado and message.
            try
            {
                TrataRetornoRPSv203Assin(retRPS, out listaMensagemRetorno, out dtRecebimento, out protocolo, out nrLote);
            }
            catch (XmlException)
            {
                return "";
            }

            // cdResultado here is still the code set by the webservice call. When it is 0, the
            // reply is written to arquivoResposta, with cStatGravacao -2 if that fails. The signed
            // text also replaces the input file, so sending the same file again is refused by the
            // Signature check with -4.
            if (cdResultado == 0)
            {
                //Salvar o arquivo de resposta somente se está sem erros
                msgResultGravacao = "Arquivo de resposta não salvo.";
                cStatGravacao = -9;
                if (!ManipulaArquivos.GravarArquivo(out msgResultGravacao, retRPS, arquivoResposta))
                {
                    cStatGravacao = -2;
                }
                else
                {
                    cStatGravacao = 0;
                    msgResultGravacao = "Arquivo de resposta salvo com sucesso.";
                }

                //Salva o arquivo de envio assinado.
                string xRetorno;
                ManipulaArquivos.GravarArquivo(out xRetorno, msgDados, arquivoEntrada);
            }

            //Caso tudo funcione perfeitamente.
            if (dtRecebimento != "" || protocolo != "")
            {
                // A receipt date or a protocol marks success, whatever the webservice call
                // reported.
                cdResultado = 5000;
                msgResultado = "Lote enviado com sucesso.";
                msgResultGravacao = "Arquivo não salvo.";

                //Salva arquivo de resposta em caso de sucesso
                cStatGravacao = -9;
                // The reply file is written again here. GravarArquivo's out message replaces the
                // text set above whether or not the write succeeds, and cStatGravacao stays -9 on
                // failure.
                if (ManipulaArquivos.GravarArquivo(out msgResultGravacao, retRPS, arquivoResposta))
                {
                    cStatGravacao = 0;
                    msgResultGravacao = "Arquivo salvo com sucesso.";
                }
            }
            else
            {
                cdResultado = -7;
                msgResultado = "Erro ao enviar o RPS.";
            }

            // Envelope removal inside TrataRetornoRPSv203Assin works on its own copy of the
            // string, so this return value and the saved file keep the SOAP envelope.
            return retRPS;
        }


        ///<summary>
        /// Validação da entrada de dados.
        ///</summary>       
        private bool ValidaRPSv203Assinc(string NOME_FUNCAO, string arquivoEntrada, string arquivoResposta, int tpAmbiente, ref string msgResultado)
        {
            // Returns true on the first failed check and false when all pass. Only msgResultado is
            // set here; the caller supplies -5. The response path is checked for emptiness only,
            // not for an existing folder.
            if (string.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = NOME_FUNCAO + "o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }
            if (!File.Exists(arquivoEntrada))
            {
                msgResultado = NOME_FUNCAO + "arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }
            if (string.IsNullOrEmpty(arquivoResposta))
            {
                msgResultado = NOME_FUNCAO + "o caminho do arquivo de resposta é obrigatório. Verifique a chamada da função.";
                return true;
            }
            // The environment must lie in the inclusive range from PRODUCAO to HOMOLOGACAO.
            if (tpAmbiente > GarlerexDLL.tpAmb.HOMOLOGACAO || tpAmbiente < GarlerexDLL.tpAmb.PRODUCAO)
            {
                msgResultado = NOME_FUNCAO + "parâmetro \"iTpAmbiente\" não é inválido (" + tpAmbiente.ToString() + ").";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Método que trata o retorno do webservice para o método RecepcionarLoteRps
        /// </summary>
        private void TrataRetornoRPSv203Assin(string XMLret, out string listaMsgRetorno, out string dtRecebimento, out string protocolo, out string nrLote)
        {
            // nrLote is not cleared here because it is always assigned from the reply below.
            listaMsgRetorno = "";
            dtRecebimento = "";
            protocolo = "";


            // Any occurrence of the text Envelope makes the reply be cut down to the
            // RecepcionarLoteRpsResult content before it is read.
            if (XMLret.IndexOf("Envelope") > -1)
            {
                XMLret = ManipulaXML.RemoveEnvelope(XMLret, "RecepcionarLoteRpsResult");
            }


            StringBuilder sb = new StringBuilder();

            // These three values are found by text search within EnviarLoteRpsResposta before the
            // XML is parsed. Because they are out parameters, the caller already holds them even
            // if LoadXml then throws.
            nrLote = ManipulaXML.BuscaConteudoTag(XMLret, "NumeroLote", "EnviarLoteRpsResposta");
            dtRecebimento = ManipulaXML.BuscaConteudoTag(XMLret, "DataRecebimento", "EnviarLoteRpsResposta");
            protocolo = ManipulaXML.BuscaConteudoTag(XMLret, "Protocolo", "EnviarLoteRpsResposta");
                       

            XmlDocument doc = new XmlDocument();
            // LoadXml throws on a reply that is not well-formed XML; the caller catches it.
            doc.LoadXml(XMLret);
            // GetElementsByTagName matches the qualified name, so it collects MensagemRetorno
            // elements at any depth, but only those written without a namespace prefix.
            XmlNodeList lstMsgRetorno = doc.GetElementsByTagName("MensagemRetorno");
            sb.Clear();
            foreach (XmlElement element in lstMsgRetorno)
            {
                // The messages are separated by "|", with none after the last one.
                if (sb.Length > 0)
                    sb.Append("|");
                // Each message adds its Codigo and Mensagem joined by "|". For example, messages
                // E1 "x" and E2 "y" give E1|x|E2|y.
                sb.Append(ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", "MensagemRetorno"));
            }
            // With no messages found, the list stays empty.
            if (lstMsgRetorno.Count > 0)
                listaMsgRetorno = sb.ToString();
        }
        #endregion
    }
}
