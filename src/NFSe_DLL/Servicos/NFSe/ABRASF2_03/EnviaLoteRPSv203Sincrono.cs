using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Garlerex;
using Garlerex.Util;
using NFSe_Util;
using static Garlerex.Util.ValidaLicenca;

namespace NFSe_DLL.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Sends an RPS batch synchronously: the reply already holds the generated NFS-e list, so
    /// nothing has to be queried afterwards.
    /// </summary>
    public class EnviaLoteRPSv203Sincrono
    {
        /// <summary>
        /// Método que envia um lote de RPS para o webservice da Prefeitura para converter em NFSe, o método é considerado Sincrono devido ao fato de que o mesmo retornar a listagem das NFSe convertidas.
        /// </summary>
        /// <param name="cdMunic">Código do município onde o serviço será consumido.</param>
        /// <param name="certif">Nome ou Subject do certificado.</param>
        /// <param name="amb">Ambiente do serviço (1-Produção / 2- Homologação).</param>
        /// <param name="versao">Versão do serviço</param>
        /// <param name="pathEntr">Caminho do XML de entrada com as tags sendo do namespace.</param>
        /// <param name="msgDados">Dados enviados via Web Service (SOAP).</param>
        /// <param name="cdResult">Código do resultado do serviço.</param>
        /// <param name="msgResult">Mensagem do resultado do serviço.</param>
        /// <param name="CNPJPrest">CPNJ do prestador.</param>
        /// <param name="nrNFSe">Número da NFSe gerada</param>
        /// <param name="dtReceb">Data do recebimento do RPS no webservice.</param>
        /// <param name="prot">Protocolo do recebimento do RPS no webservice.</param>
        /// <param name="lsNFSe">Lista de NFSE gerada.</param>
        /// <param name="lsMsgRet">Lista de mensagem de retorno.</param>
        /// <param name="lsMsgAlertaRet">Lista de mensagem de alertas de retorno.</param>
        /// <param name="lsMsgRetLote">Lista de mensagem de retorno de lote</param>
        /// <param name="retSoapEnviada">XML de retorno da montagem do SOAP enviada.</param>
        /// <param name="retSoapReceb">XML SOAP recebido do webservice.</param>
        /// <param name="cdGrav">Resultado da gravação do arquivo de retorno no caminho informado.</param>
        /// <param name="px">Proxy que está sendo usado, caso a empresa utilize um proxy para liberação de sites.</param>
        /// <param name="usu">Usuário do proxy.</param>
        /// <param name="pw">Senha do proxy.</param>
        /// <param name="licenc">Código de ativação liberado pela equipe da Garlerex para utilizar a DLL.</param>
        /// <param name="pathRet">Local onde o arquivo de retorno do webservice deve ser salvo.</param>
        public bool EnviarLoteRPSv203Sincrono(string cdMunic, string certif, int amb, string versao, string pathEntr, out string msgDados,
            out int cdResult, out string msgResult, string CNPJPrest, out string nrNFSe, out string dtReceb, out string prot, out string lsNFSe,
            out string lsMsgRet, out string lsMsgAlertaRet, out string lsMsgRetLote, out string retSoapEnviada, out string retSoapReceb,
            out int cdGrav, string px, string usu, string pw, string licenc, string pathRet = "")
        {
            cdResult = 0;
            cdGrav = 0;
            dtReceb = "";
            lsMsgRet = "";
            msgResult = "";
            nrNFSe = "";
            prot = "";
            msgDados = "";
            lsNFSe = "";
            lsMsgAlertaRet = "";
            lsMsgRetLote = "";
            retSoapEnviada = "";
            retSoapReceb = "";

            pathEntr = pathEntr.Trim();
            licenc = licenc.Trim();
            certif = certif.Trim();
            CNPJPrest = TrataDados.TratarCNPJCPF(CNPJPrest);

            // Here the certificate is resolved before the license check, the reverse of the
            // asynchronous send.
            if (string.IsNullOrEmpty(certif))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 LocalCert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResult, out cdResult, certif);

                if (cdResult == -1)
                {
                    return false;
                }

                certif = LocalCert.Subject;
            }

            if (!ValidaLicenca.ValidarLicenca(licenc, amb, ValidaLicenca.Produto.NFSeLibrary, out msgResult, out cdResult, true, CNPJPrest))
            {
                msgResult = "NFSeEnviaLoteRPSSincrono_V2:  " + msgResult;
                return false;
            }

            // pathRet is optional, but when it is given its folder must already exist.
            if (ValidaEnviaLoteRPSv203SSincrono("NFSeEnviaLoteRPSSincrono_V2: ", pathEntr, amb, ref msgResult, pathRet))
            {
                cdResult = -5;
                return false;
            }

            msgDados = File.ReadAllText(pathEntr, Encoding.UTF8);

            if (msgDados.Contains("Signature"))
            {
                cdResult = -4;
                msgResult = "O arquivo XML está assinado. Favor gerar novamente o XML antes de realizar o envio";
                return false;

            }

            // The batch file is generated as EnviarLoteRpsEnvio and renamed to the synchronous
            // root element before signing, so the signature covers the new name.
            msgDados = msgDados.Replace("<EnviarLoteRpsEnvio", "<EnviarLoteRpsSincronoEnvio").Replace("</EnviarLoteRpsEnvio>", "</EnviarLoteRpsSincronoEnvio>");


            //GERAR ASSINATURA E VALIDAR
            NFSe_Util.Util assinaDocsXMLDSig = new NFSe_Util.Util();
            msgDados = assinaDocsXMLDSig.Assinar(msgDados, "", "", certif, out cdResult, out msgResult);

            if (cdResult != 5300)
            {
                //Deu erro em relação a assinatura digital
                return false;
            }

            string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            string pathSchema = path + @"\NFSe_Util\NFSe_Schemas\2.03\nfse_v2-03-2016.xsd";

            if (!ManipulaXML.ValidaXMLSchema(pathSchema, "http://www.abrasf.org.br/nfse.xsd", msgDados, out msgResult, out cdResult))
            {
                return false;
            }

            Garlerex.Servicos.NFSe.ABRASF2_03.Servicos servico = new Garlerex.Servicos.NFSe.ABRASF2_03.Servicos();

            retSoapReceb = servico.NFSerecepcaoRpsSincrono(cdMunic, msgDados, out msgResult, out cdResult, out retSoapEnviada, versao, amb, px, usu, pw, certif);

            // No reply still returns true; callers must look at cdResult.
            if (string.IsNullOrEmpty(retSoapReceb))
            {
                cdResult = -6;
                msgResult = "Erro, webservice não respondeu.";
                return true;
            }


            // The returned string is the reply without its SOAP envelope, and that is what gets
            // saved to pathRet; the lot number is not returned. A reply that is not XML keeps the
            // call's own cdResult and message.
            string retorno;
            try
            {
                retorno = TrataRetornoEnviaLoteRPSv203SSincrono(retSoapReceb, out lsNFSe, out lsMsgAlertaRet, out lsMsgRet, out lsMsgRetLote, out dtReceb, out prot, out string nrLote);
            }
            catch (XmlException)
            {
                return false;
            }
            string msgResultgrav = "";

            // A failed save sets cdGrav to -2 and returns false even though the service has
            // already processed the batch.
            if (!string.IsNullOrEmpty(pathRet))
            {
                if (!ManipulaArquivos.GravarArquivo(out msgResultgrav, retorno, pathRet))
                {
                    cdGrav = -2;
                    return false;
                }
            }

            //Caso tudo funcione perfeitamente.
            if (lsNFSe != "")
            {
                cdResult = 5000;
                msgResult = "NFSe gerada com sucesso.";
                //E grava o arquivo XML somente no caso da NFSe ser convertida
                ManipulaArquivos.GravarArquivo(out msgResultgrav, msgDados, pathEntr);

                prot = ManipulaXML.BuscaConteudoTag(lsNFSe, "CodigoVerificacao", "InfNfse");
                nrNFSe = ManipulaXML.BuscaConteudoTag(lsNFSe, "Numero", "InfNfse");
            }
            // Without an NFS-e, a reply with a date or protocol and no error messages ends with
            // cdResult 0.
            else if ((!string.IsNullOrEmpty(dtReceb) || !string.IsNullOrEmpty(prot)) && lsMsgRet == "" && lsMsgRetLote == "")
            {
                cdResult = 0;
                msgResult = "NFS-e emitida com sucesso.";
            }
            else
            {
                cdResult = -7;
                msgResult = "Erro ao processar a solicitação.";
            }

            return true;
        }


        ///<summary>
        /// Validação da entrada de dados.
        ///</summary>
        private bool ValidaEnviaLoteRPSv203SSincrono(string NOME_FUNCAO, string arquivoEntrada, int tpAmbiente, ref string msgResultado, string pathArqRetorno)
        {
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

            // Only the folder of the answer path is checked; the file itself is created on save.
            if (!string.IsNullOrEmpty(pathArqRetorno) && !Directory.Exists(Path.GetDirectoryName(pathArqRetorno)))
            {
                msgResultado = NOME_FUNCAO + "local informado, " + pathArqRetorno + ", não é válido. Verifique se o caminho é válido!";
                return true;
            }

            if (tpAmbiente > GarlerexDLL.tpAmb.HOMOLOGACAO || tpAmbiente < GarlerexDLL.tpAmb.PRODUCAO)
            {
                msgResultado = NOME_FUNCAO + "parâmetro \"iTpAmbiente\" não é inválido (" + tpAmbiente.ToString() + ").";
                return true;
            }

            return false;
        }


        /// <summary>
        /// Método que trata o retorno do webservice para o método EnviarLoteRpsSincronoEnvio
        /// </summary>
        private string TrataRetornoEnviaLoteRPSv203SSincrono(string XMLret, out string listaNFSe, out string msgAlertaRetorno, out string listaMsgRetorno,
                out string listaMSgRetornoLote, out string dtRecebimento, out string protocolo, out string nrLote)
        {
            listaNFSe = "";
            msgAlertaRetorno = "";
            listaMsgRetorno = "";
            listaMSgRetornoLote = "";
            dtRecebimento = "";
            protocolo = "";

            if (XMLret.IndexOf("Envelope") > -1)
            {
                XMLret = ManipulaXML.RemoveEnvelope(XMLret, "EnviarLoteRpsSincronoResult");
            }


            StringBuilder sb = new StringBuilder();

            nrLote = ManipulaXML.BuscaConteudoTag(XMLret, "NumeroLote", "EnviarLoteRpsSincronoResposta");
            dtRecebimento = ManipulaXML.BuscaConteudoTag(XMLret, "DataRecebimento", "EnviarLoteRpsSincronoResposta");
            protocolo = ManipulaXML.BuscaConteudoTag(XMLret, "Protocolo", "EnviarLoteRpsSincronoResposta");

            //NOTAS GERADAS
            XmlDocument doc = new XmlDocument();
            // LoadXml throws on a reply that is not well-formed XML; the caller catches it.
            doc.LoadXml(XMLret);
            XmlNodeList lstNFSe = doc.GetElementsByTagName("CompNfse");
            sb.Clear();
            foreach (XmlElement element in lstNFSe)
            {
                // Items are separated by "|", so two notes give "n1|n2".
                if (sb.Length > 0)
                    sb.Append("|");
                sb.Append(element.InnerXml);
            }
            listaNFSe = sb.ToString();


            //AVISO DE ERRO
            lstNFSe = null;
            lstNFSe = doc.SelectNodes("//*[local-name()='ListaMensagemAlertaRetorno']/*");
            sb.Clear();
            foreach (XmlElement element in lstNFSe)
            {
                if (sb.Length > 0)
                    sb.Append("|");
                sb.Append(ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", element.LocalName) + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", element.LocalName) + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Correcao", element.LocalName));
            }
            msgAlertaRetorno = sb.ToString();


            //MENSAGEM DE RETORNO
            lstNFSe = null;
            lstNFSe = doc.SelectNodes("//*[local-name()='ListaMensagemRetorno']/*");
            sb.Clear();
            foreach (XmlElement element in lstNFSe)
            {
                if (sb.Length > 0)
                    sb.Append("|");
                sb.Append(ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", element.LocalName) + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", element.LocalName) + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Correcao", element.LocalName));
            }
            listaMsgRetorno = sb.ToString();


            //ERRO GERADO NO LOTE
            lstNFSe = null;
            lstNFSe = doc.SelectNodes("//*[local-name()='ListaMensagemRetornoLote']/*");
            sb.Clear();
            foreach (XmlElement element in lstNFSe)
            {
                if (sb.Length > 0)
                    sb.Append("|");
                sb.Append(ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", element.LocalName) + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", element.LocalName) + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Correcao", element.LocalName));
            }
            listaMSgRetornoLote = sb.ToString();

            return XMLret;
        }

    }
}
