using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using Garlerex.Util;

namespace Garlerex.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Builds, signs when needed and sends an ABRASF 2.03 ConsultarLoteRps request, then maps the
    /// service status to the library's codes.
    /// </summary>
    public class ConsultaLoteRPS203
    {
        private NFSe_Util.Util NFSe = new NFSe_Util.Util();

        /// <summary>
        /// Consulta a situação do lote enviado anteriormente. Consultando o retorno do processamento do Lote
        /// </summary>
        /// <param name="cdMunicipio">Codigo de municipio que será enviado</param>
        /// <param name="certificado">Certificado digital ICP/BR</param>
        /// <param name="tpAmbiente"><br>1-Produção</br><br>2-Homologação</br></param>
        /// <param name="xmlEnviadoWs">Lote de ReR que foi enviado para ao webservice</param>
        /// <param name="cStat">Código interno de uso no dll de retorno da geração do xml</param>
        /// <param name="msgResultado">Messagem de retorno da geração do xml</param>
        /// <param name="CNPJPrestador">CNPJ prestador do serviço</param>
        /// <param name="IMPrestador">Inscrição Municipal Prestador</param>
        /// <param name="protocolo">número do protocolo retornado no envio do lote. RetEnviLoteRPS/Protocolo</param>
        /// <param name="listaMensagemRetorno">Lista de mensagem de erro se houver</param>
        /// <param name="situacaoRPS">Contem a situação do lote (value)</param>
        /// <param name="nrNFSe">Número da NFSe gerada</param>
        /// <param name="CodVerificacao">Código de verificação da NFSe</param>
        /// <param name="versaoXML">Versão do xml</param>
        /// <returns></returns>
        public Boolean ConsultarLoteRPS203(String cdMunicipio, String certificado, int tpAmbiente, out String xmlEnviadoWs, out int cStat, out string msgResultado, string CNPJCPFPrestador, string IMPrestador, string protocolo, out string listaMensagemRetorno, out string situacaoRPS, out string nrNFSe, out string CodVerificacao, String versaoXML, out String xmlResposta, String proxy, String usuario, String senha, String licenca)
        {
            String nroLote = "";
            // usado no webservice
            xmlEnviadoWs = "";
            msgResultado = "";
            CodVerificacao = "";
            listaMensagemRetorno = "";
            nrNFSe = "";
            cStat = 0;
            situacaoRPS = "";
            xmlResposta = "";

            certificado = certificado.Trim();
            // TratarCNPJCPF returns an empty string for an invalid document. Validation then fails
            // on the length check.
            CNPJCPFPrestador = TrataDados.TratarCNPJCPF(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            protocolo = protocolo.Trim();
            licenca = licenca.Trim();

            // Verificar o parametro certificado
            if (String.IsNullOrEmpty(certificado))
            {
                X509Certificate2 vCertificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, certificado);
                // Pode ser que realmente não exista o  certificado a ser usado
                if (cStat == -1) return false;
                certificado = vCertificado.Subject;
            }

            // Here the fifth argument is always true. The licence check runs before parameter
            // validation, unlike the other helpers.
            if (!ValidaLicenca.ValidarLicenca(licenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeConsultaLoteRPS_V2: " + msgResultado;
                return false;
            }

            if (this.ValidaConsultarLoteRPS203("NFSeConsultaLoteRPS_V2:", tpAmbiente, CNPJCPFPrestador, IMPrestador, protocolo, ref msgResultado, ref cStat, versaoXML))
                return false;

            // This municipality receives the CNPJ unwrapped, without a CpfCnpj element, and the
            // request is not signed. Every other code gets the CpfCnpj wrapper and a signature.
            if (cdMunicipio == "3550407")
            {
                String cpfCnpjPrestador = (CNPJCPFPrestador == "" ? "" : "<Cnpj>" + CNPJCPFPrestador + "</Cnpj>");
                String prestador = cpfCnpjPrestador + (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>");

                xmlEnviadoWs = "<ConsultarLoteRpsEnvio><Prestador>" + prestador + "</Prestador><Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio>";
            }
            else
            {
                // A 14-digit document is sent as Cnpj. Any other length is sent as Cpf, which
                // after validation means 11 digits.
                String cpfCnpjPrestador = (CNPJCPFPrestador == "" ? "" : "<CpfCnpj>" + (CNPJCPFPrestador.Length == 14 ? "<Cnpj>" + CNPJCPFPrestador + "</Cnpj>" : "<Cpf>" + CNPJCPFPrestador + "</Cpf>") + "</CpfCnpj>");
                String prestador = cpfCnpjPrestador + (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>");

                xmlEnviadoWs = "<ConsultarLoteRpsEnvio><Prestador>" + prestador + "</Prestador><Protocolo>" + protocolo + "</Protocolo></ConsultarLoteRpsEnvio>";

                // Signing must produce status 5300. Any other status ends the call before the
                // request is sent.
                xmlEnviadoWs = this.NFSe.Assinar(xmlEnviadoWs, "", "", certificado, out cStat, out msgResultado);
                if (cStat != 5300)
                {
                    return false;
                }
            }

            var oNFSe = new Servicos();
            xmlResposta = oNFSe.ConsultarRPS(cdMunicipio, certificado, tpAmbiente, xmlEnviadoWs, versaoXML, out cStat, out msgResultado, proxy, usuario, senha, licenca);

            // Status codes 1 to 4 are mapped onto library codes. For example, 3 becomes -1003 and
            // 4 becomes 5000. Any other status is kept, and its message becomes a generic error.
            switch (cStat)
            {
                case 1: //1	NÃO RECEBIDO
                    cStat = -1001;
                    msgResultado = "RPS Não Recebido.";
                    break;
                case 2: //2	NÃO PROCESSADO
                    cStat = -1002;
                    msgResultado = "RPS Não Processado.";
                    break;
                case 3: //3	Processado com Erro
                    cStat = -1003;
                    msgResultado = "RPS Processado com Erro.";
                    break;
                case 4: //4	Processado com Sucesso. (Consultar XML para Obter Chave de Acesso)
                    cStat = 5000;
                    msgResultado = "RPS Processado com Sucesso.";
                    // Verification code and invoice number are read only on success, both from
                    // inside InfNfse.
                    CodVerificacao = ManipulaXML.BuscaConteudoTag(xmlResposta, "CodigoVerificacao", "InfNfse");
                    nrNFSe = ManipulaXML.BuscaConteudoTag(xmlResposta, "Numero", "InfNfse");
                    break;
                default:
                    msgResultado = "Erro desconhecido.";
                    break;
            }

            // The lot number parsed from the response is discarded. The message list and the
            // situation are overwritten with what the response contains. With no response, or one
            // that is not XML, the query failed.
            try
            {
                TrataRetornoConsultarLoteRPS203(xmlResposta, out nroLote, out listaMensagemRetorno, out situacaoRPS);
            }
            catch (XmlException)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valida os parametros passados
        /// </summary>
        /// <param name="NOME_FUNCAO">Recebe o nome da função para colocar no retorno. Exemplo: NFSeTransmitirLoteSync_v2()</param>
        /// <param name="tpAmbiente">tpAmbiente de para geração do xml 1-Produção 2-Homologação</param>
        /// <param name="CNPJCPFPrestador">CNPJ/CPF prestador do serviço</param>
        /// <param name="IMPrestador">Inscrição Municipal Prestador</param>
        /// <param name="Protocolo">Protocolo do lote enviado anteriormente</param>
        /// <param name="msgResultado">Recebe um retorno da situação</param>
        /// <param name="cStat">Código interno de uso no dll de retorno da geração do xml</param>
        /// <returns></returns>
        private Boolean ValidaConsultarLoteRPS203(String NOME_FUNCAO, int tpAmbiente, string CNPJCPFPrestador, string IMPrestador, string Protocolo, ref string msgResultado, ref int cStat, String versaoXML)
        {
            // *=== tpAmbiente =================================================================================================
            // 1 - Produção
            // 2 - Homologação
            if (!(tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO || tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida (" + tpAmbiente.ToString() + ").";
                return true;
            }

            // *=== CNPJCPFPrestador ================================
            if (String.IsNullOrEmpty(CNPJCPFPrestador) && String.IsNullOrEmpty(IMPrestador))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " é obrigatório informar o CNPJ/CPF do prestado ou a inscrição municipal.";
                return true;
            }

            // An empty CNPJ/CPF is accepted when an IM is given, as the earlier check allows.
            if (CNPJCPFPrestador != "" && !(CNPJCPFPrestador.Length == 14 || CNPJCPFPrestador.Length == 11))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }

            if (String.IsNullOrEmpty(Protocolo))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " parâmetro 'sProtocolo' não foi informado.";
                return true;
            }

            if (String.IsNullOrEmpty(versaoXML))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "parâmetro 'sVersao' não foi informado.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Trata o retorno do webservice
        /// </summary>
        /// <param name="XMLret">Xml retornado do webservice</param>
        /// <param name="listaNFSe">Lista de nfse retornada</param>
        /// <param name="listaMensagemRetorno">Lista de erro se houver</param>
        /// <param name="situacaoRPS">Situação RPS</param>

        private void TrataRetornoConsultarLoteRPS203(String XMLret, out String listaNFSe, out String listaMensagemRetorno, out String situacaoRPS)
        {
            listaNFSe = "";
            listaMensagemRetorno = "";

            // verificar se o conteudo do XMLret é um soap e limpar as tags envelope e body colocando encoding correto
            if (XMLret.IndexOf("Envelope") > -1)
            {
                XMLret = Garlerex.Util.ManipulaXML.RemoveEnvelope(XMLret, "ConsultarLoteRpsResult");
            }

            var listaMesagem = new StringBuilder();

            situacaoRPS = ManipulaXML.BuscaConteudoTag(XMLret, "SituacaoLoteRps", "ConsultarLoteRpsResposta");

            var xRetorno = new XmlDocument();
            // A response that is not well-formed XML throws here. The caller catches it.
            xRetorno.LoadXml(XMLret);

            var nNFSe = xRetorno.GetElementsByTagName("CompNfse");
            listaMesagem.Clear();
            foreach (XmlElement element in nNFSe)
            {
                // Items are separated by "|", so two invoices give "a|b".
                if (listaMesagem.Length > 0)
                    listaMesagem.Append("|");
                listaMesagem.Append(element.InnerXml);
            }
            if (nNFSe.Count > 0)
                listaNFSe = listaMesagem.ToString();

            // ListaMensagemAlertaRetorno
            nNFSe = null;
            // Alerts come first, then ordinary messages, then lot messages, each message of each
            // list read. Each group is appended to what came before it, separated by "|".
            nNFSe = xRetorno.SelectNodes("//*[local-name()='ListaMensagemAlertaRetorno']/*");
            listaMesagem.Clear();
            foreach (XmlElement element in nNFSe)
            {
                if (listaMesagem.Length > 0)
                    listaMesagem.Append("|");
                listaMesagem.Append(Garlerex.Util.ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", element.LocalName) + "|" + Garlerex.Util.ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", element.LocalName));
            }
            if (nNFSe.Count > 0)
            {
                // se tiver conteudo em listaMensagemRetorno acrescenta este na no final
                if (listaMensagemRetorno.Length > 0)
                {
                    listaMensagemRetorno = listaMensagemRetorno + "|" + listaMesagem.ToString();
                }
                else
                    listaMensagemRetorno = listaMesagem.ToString();
            }

            // ListaMensagemRetorno
            nNFSe = null;
            nNFSe = xRetorno.SelectNodes("//*[local-name()='ListaMensagemRetorno']/*");
            listaMesagem.Clear();
            foreach (XmlElement element in nNFSe)
            {
                if (listaMesagem.Length > 0)
                    listaMesagem.Append("|");
                listaMesagem.Append(Garlerex.Util.ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", element.LocalName) + "|" + Garlerex.Util.ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", element.LocalName));
            }
            if (nNFSe.Count > 0)
            {
                // se tiver conteudo em listaMensagemRetorno acrescenta este na no final
                if (listaMensagemRetorno.Length > 0)
                {
                    listaMensagemRetorno = listaMensagemRetorno + "|" + listaMesagem.ToString();
                }
                else
                    listaMensagemRetorno = listaMesagem.ToString();
            }


            // ListaMensagemRetornoLote
            nNFSe = null;
            nNFSe = xRetorno.SelectNodes("//*[local-name()='ListaMensagemRetornoLote']/*");
            listaMesagem.Clear();
            foreach (XmlElement element in nNFSe)
            {
                if (listaMesagem.Length > 0)
                    listaMesagem.Append("|");
                listaMesagem.Append(Garlerex.Util.ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", element.LocalName) + "|" + Garlerex.Util.ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", element.LocalName));
            }
            if (nNFSe.Count > 0)
            {
                // se tiver conteudo em listaMensagemRetorno acrescenta este na no final
                if (listaMensagemRetorno.Length > 0)
                {
                    listaMensagemRetorno = listaMensagemRetorno + "|" + listaMesagem.ToString();
                }
                else
                    listaMensagemRetorno = listaMesagem.ToString();
            }
        }

    }
}
