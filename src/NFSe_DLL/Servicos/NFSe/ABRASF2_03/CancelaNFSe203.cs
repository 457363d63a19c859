using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Garlerex;
using Garlerex.Util;

namespace NFSe_DLL.Servicos.NFSe.ABRASF2_03
{
    /// <summary>
    /// Cancels an issued NFS-e under ABRASF 2.03; the bool result only says whether the webservice
    /// gave a readable reply, so callers must read cStat (53000 on success, -10 when no
    /// cancellation date came back).
    /// </summary>
    public class CancelaNFSe203
    {
        #region CancelarNFSe203

        /// <summary>
        /// Cancela uma RPS já enviada para a Prefeitura. Método válido para códigos de serviços da Tabela LC 116.
        /// </summary>
        /// <param name="cdMunicipio">Código do município onde o serviço será consumido.</param>
        /// <param name="certificado">Cartificado utilizado na assinatura do pacote.</param>
        /// <param name="tpAmbiente">Ambiente do serviço (1-Produção / 2- Homologação).</param>
        /// <param name="msgDados">Mensagem de Dados que foi utilizada na comunicação com o Webservice (SOAP).</param>
        /// <param name="cStat">Código de status da resposta da comunicação com o Webservice.</param>
        /// <param name="msgResultado">Mensagem de respostada comunicação.</param>
        /// <param name="CNPJCPFPrestador">Número do CNPJ ou CPF do prestador.</param>
        /// <param name="IMPrestador">Número da Inscrição Municipal do Prestador.</param>
        /// <param name="nrNFSe">Número da NFS-e a ser cancelada.</param>
        /// <param name="cdCancelamento">Motivo do cancelamento da NFS-e 
        /// 1 - Erro na emissão
        /// 2 - Serviço não concluído
        /// 4 - Duplicidade da nota
        /// 3 - Uso exclusivo da Prefeitura
        /// 5 - Uso exclusivo da Prefeitura
        ///</param>
        /// <param name="versaoXML">Versão do Schema XML a ser utilizada no serviço.</param>
        /// <param name="xmlRetWs">Mensagem de retorno completa do Webservice.</param>
        /// <param name="dhCancelamento">Data e horada do cancelamento.</param>
        /// <param name="listaMensagemRetorno">Lista de mensagens de erro do Webserice.</param>
        /// <param name="proxy">Proxy utilizado na comunicação.</param>
        /// <param name="usuario">Usuário do proxy.</param>
        /// <param name="senha">Senha do proxy.</param>
        /// <param name="cdLicenca">Código de ativação da DLL do NFSeLibrary.</param>
        public bool CancelarNFSe203(string cdMunicipio, string certificado, int tpAmbiente, out string msgDados, out int cStat, out string msgResultado, string CNPJCPFPrestador, string IMPrestador, string nrNFSe, string cdCancelamento, string versaoXML, out string xmlRetWs, out string dhCancelamento, out string listaMensagemRetorno, string proxy, string usuario, string senha, string cdLicenca)
        {
            // Every out parameter is set first so each early return leaves defined empty values.
            dhCancelamento = "";
            cStat = 0;
            msgDados = "";
            msgResultado = "";
            listaMensagemRetorno = "";
            xmlRetWs = "";

            certificado = certificado.Trim();
            // Only digits are kept, so a formatted CNPJ or CPF reaches the length check in
            // ValidaCancelarNFSe203 as 14 or 11 characters.
            CNPJCPFPrestador = TrataDados.RetornaApenasNumeros(CNPJCPFPrestador);
            IMPrestador = IMPrestador.Trim();
            nrNFSe = nrNFSe.Trim();
            cdCancelamento = cdCancelamento.Trim();
            proxy = proxy.Trim();
            usuario = usuario.Trim();
            senha = senha.Trim();
            cdLicenca = cdLicenca.Trim();
            cdMunicipio = cdMunicipio.Trim();

            // The license is checked before anything else; its own message and status are passed
            // out with the function prefix added.
            if (!ValidaLicenca.ValidarLicenca(cdLicenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, true, CNPJCPFPrestador))
            {
                msgResultado = "NFSeCancelarNFSe_V2: " + msgResultado;
                return false;
            }

            // An empty certificate name falls back to a certificate taken from the store, and from
            // then on its Subject is used as the name.
            if (string.IsNullOrEmpty(certificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 LocalCert = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, certificado);

                if (cStat == -1)
                    return false;

                certificado = LocalCert.Subject;
            }

            // ValidaCancelarNFSe203 returns true when the input is invalid, so true here means
            // stop.
            if (ValidaCancelarNFSe203("NFSeCancelarNFSe_V2:", tpAmbiente, cdMunicipio, cdCancelamento, CNPJCPFPrestador, ref cStat, ref msgResultado))
            {
                return false;
            }

            string requisicaoCancelar = "";

            // Municipality 3550407 gets an unsigned request carrying an Id attribute and a bare
            // Cnpj element; every other municipality gets a signed request with a CpfCnpj wrapper.
            if (cdMunicipio == "3550407")
            {
                requisicaoCancelar = "<Pedido><InfPedidoCancelamento Id = \"" + nrNFSe.Trim() + "\"><IdentificacaoNfse><Numero>" + nrNFSe + "</Numero><Cnpj>" + CNPJCPFPrestador + "</Cnpj>" + (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>") + "<CodigoMunicipio>" + cdMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>" + cdCancelamento + "</CodigoCancelamento></InfPedidoCancelamento></Pedido>";
                msgDados = "<CancelarNfseEnvio>" + requisicaoCancelar + "</CancelarNfseEnvio>";
            }
            else
            {
                // An 11-digit document becomes Cpf and a 14-digit one Cnpj; the validation has
                // already rejected every other length.
                requisicaoCancelar = "<Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + nrNFSe + "</Numero><CpfCnpj>" + (CNPJCPFPrestador.Length == 14 ? "<Cnpj>" + CNPJCPFPrestador + "</Cnpj>" : "<Cpf>" + CNPJCPFPrestador + "</Cpf>") + "</CpfCnpj>" + (IMPrestador == "" ? "" : "<InscricaoMunicipal>" + IMPrestador + "</InscricaoMunicipal>") + "<CodigoMunicipio>" + cdMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>" + cdCancelamento + "</CodigoCancelamento></InfPedidoCancelamento></Pedido>";
                msgDados = "<CancelarNfseEnvio>" + requisicaoCancelar + "</CancelarNfseEnvio>";

                NFSe_Util.Util assinaDocsXMLDSig = new NFSe_Util.Util();
                msgDados = assinaDocsXMLDSig.Assinar(msgDados, "", "", certificado, out cStat, out msgResultado);

                // 5300 is the status the signer reports on success; anything else leaves its own
                // cStat and message in place.
                if (cStat != 5300)
                {
                    //Deu erro em relação a assinatura digital
                    return false;
                }
            }

            // The schema path is built from the application base folder, so the NFSe_Util schema
            // folder has to be deployed next to the executable.
            string path = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory);
            string pathSchema = path + @"\NFSe_Util\NFSe_Schemas\2.03\nfse_v2-03-2016.xsd";

            if (!ManipulaXML.ValidaXMLSchema(pathSchema, "http://www.abrasf.org.br/nfse.xsd", msgDados, out msgResultado, out cStat))
            {
                return false;
            }

            Garlerex.Servicos.NFSe.ABRASF2_03.Servicos servico = new Garlerex.Servicos.NFSe.ABRASF2_03.Servicos();
            xmlRetWs = servico.NFSeCancelaNFSe(cdMunicipio, msgDados, out msgResultado, out cStat, certificado, versaoXML, tpAmbiente, proxy, usuario, senha, cdLicenca);

            // The reply may be trimmed of its SOAP envelope here, so xmlRetWs holds the unwrapped
            // result afterwards. With no reply, or one that is not XML, the call's own cStat and
            // message are returned.
            try
            {
                TrataRetornoCancelarNFSe203(ref xmlRetWs, out listaMensagemRetorno, out dhCancelamento);
            }
            catch (XmlException)
            {
                return false;
            }

            // Success is judged only by the presence of Confirmacao/DataHora, not by the transport
            // status returned by the service.
            if (dhCancelamento != "")
            {
                cStat = 53000;
                msgResultado = "Cancelamento executado com sucesso.";
            }
            else
            {
                cStat = -10;
                msgResultado = "Erro ao tentar cancelar NFS-e. Verifique se a NFS-e já não está cancelada.";
            }
            return true;
        }


        /// <summary>
        /// Validação da entrada dos dados.
        /// </summary>
        private bool ValidaCancelarNFSe203(string NOME_FUNCAO, int tpAmbiente, string cdMunicipio, string cdCancelamento, string CNPJCPFPrestador, ref int cStat, ref string msgResultado)
        {
            // Codes 3 and 5 are checked on their own so the caller gets a specific message before
            // the generic invalid-code check.
            if (cdCancelamento == "3" || cdCancelamento == "5")
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "os códigos de cancelamento 3 e 5 são de uso restrito da Administração Tributária Municipal.";
                return true;
            }
            if (cdCancelamento != "1" && cdCancelamento != "2" && cdCancelamento != "4")
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + "o código de cancelamento \"" + cdCancelamento + "\" não é válido!";
                return true;
            }
            if (tpAmbiente != GarlerexDLL.tpAmb.PRODUCAO && tpAmbiente != GarlerexDLL.tpAmb.HOMOLOGACAO)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return true;
            }
            if (string.IsNullOrEmpty(cdMunicipio))
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " o código do município não foi informado.";
                return true;
            }
            // Expects digits only; a CNPJ has 14 and a CPF 11.
            if (CNPJCPFPrestador.Length != 14 && CNPJCPFPrestador.Length != 11)
            {
                cStat = -5;
                msgResultado = NOME_FUNCAO + " CNPJ/CPF do prestador não é válido (" + CNPJCPFPrestador + ").";
                return true;
            }

            return false;
        }


        /// <summary>
        /// Rotina que trata o retorno do webservice referente ao serviço de cancelar RPS da versão 2.03 da NFSe
        /// </summary>
        private void TrataRetornoCancelarNFSe203(ref string XMLret, out string listaMsgRetorno, out string dhCancelamento)
        {
            // Reads the cancellation reply: the date from Confirmacao/DataHora and each message of
            // ListaMensagemRetorno as "Codigo|Mensagem", the messages separated by "|".
            listaMsgRetorno = "";
            dhCancelamento = "";

            if (XMLret.IndexOf("Envelope") > -1)
            {
                XMLret = ManipulaXML.RemoveEnvelope(XMLret, "CancelarNfseResult");
            }

            StringBuilder sb = new StringBuilder();
            dhCancelamento = ManipulaXML.BuscaConteudoTag(XMLret, "DataHora", "Confirmacao");

            XmlDocument doc = new XmlDocument();
            // LoadXml throws on a reply that is not well-formed XML; the caller catches it.
            doc.LoadXml(XMLret);


            XmlNodeList lstMsgRetorno = doc.SelectNodes("//*[local-name()='ListaMensagemRetorno']/*");
            sb.Clear();
            foreach (XmlElement element in lstMsgRetorno)
            {
                if (sb.Length > 0)
                    sb.Append("|");
                sb.Append(ManipulaXML.BuscaConteudoTag(element.OuterXml, "Codigo", "MensagemRetorno") + "|" + ManipulaXML.BuscaConteudoTag(element.OuterXml, "Mensagem", "MensagemRetorno"));
            }

            if (lstMsgRetorno.Count > 0)
                listaMsgRetorno = sb.ToString();
        }

        #endregion
    }
}
