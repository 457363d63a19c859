using System;
using System.Security.Cryptography.X509Certificates;
using Garlerex.Util;
using System.IO;
using Garlerex.Servicos.NFSe;

namespace Garlerex.Servicos.NFSe
{
    /// <summary>
    /// Issues NFS-e from an input XML file and writes the service response to a separate file.
    /// </summary>
    public class GeraNFSeEnvioV2
    {
        /// <summary>
        /// Returns the raw service response, or an empty string when the certificate or a parameter
        /// fails. All string inputs must be non-null.
        /// </summary>
        public String GerarNFSeEnvioV2(String cdMunic, String certificado, Int32 tpAmb, String versao, String arquivoEntrada, String arquivoResposta, out Int32 cStat, out String msgResultado, out String listaNFSe, out String listaMensagemAlertaRetorno, out String listaMensagemRetorno, out String SoapMsgTx, out String SoapMsgRx, String proxy, String usuario, String senha, String licenca)
        {
            cStat = 0;
            msgResultado = "";
            listaNFSe = "";
            listaMensagemAlertaRetorno = "";
            listaMensagemRetorno = "";
            SoapMsgTx = "";
            SoapMsgRx = "";

            // Verificar se o certificado está introduzido na máquina com o nome passado
            cdMunic = cdMunic.Trim();
            certificado = certificado.Trim();
            versao = versao.Trim();
            arquivoEntrada = arquivoEntrada.Trim();
            arquivoResposta = arquivoResposta.Trim();

            // The certificate is resolved before the parameters are checked, so a missing
            // certificate is reported even when the file paths are also wrong.
            X509Certificate2 vCertificado = PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResultado, out cStat, certificado);
            if (vCertificado == null)
            {
                msgResultado = "NFSeGeraNFSe_V2: " + msgResultado;
                return "";
            }

            // Validar se os parametros necessários foram informados
            Boolean result = ValidaGerarNFSeEnvioV2(arquivoEntrada, arquivoResposta, ref msgResultado, "NFSeGeraNFSe_V2: ");
            // A status of -1 marks a parameter error. It replaces the status set by the
            // certificate lookup.
            if (result == true)
            {
                cStat = -1;
                return "";
            }

            var xml = File.ReadAllText(arquivoEntrada);

            var nfse = new NFSe_Util.Util();

            // The certificate subject, not the name passed in, identifies the certificate to the
            // utility.
            String xmlRetorno = nfse.GerarNFSeEnvio_v2(cdMunic, vCertificado.Subject, tpAmb, versao, ref xml, out cStat, out msgResultado, out listaNFSe, out listaMensagemAlertaRetorno, out listaMensagemRetorno, out SoapMsgTx, out SoapMsgRx, proxy, usuario, senha, licenca);

            // The response file is written only when the status is 5000. A write failure replaces
            // msgResultado but leaves cStat at 5000.
            if (cStat == 5000)
            {
                string sMsgRetorno = "";
                Boolean escreve = ManipulaArquivos.GravarArquivo(out sMsgRetorno, xmlRetorno, arquivoResposta);
                if (!escreve)
                {
                    msgResultado = sMsgRetorno;
                }
            }

            return xmlRetorno;
        }

        /// <summary>
        /// Valida os parametros passados
        /// </summary>
        /// <param name="arquivoEntrada">arquivo de entrada</param>
        /// <param name="arquivoResposta">arquivo de retorno( a reposta do webservice )</param>
        /// <param name="msgResultado">Recebe um retorno da situação</param>
        /// <param name="nomeFunção">Recebe o nome da função para colocar no retorno. Exemplo: NFSeTransmitirLoteSync_v2()</param>
        /// <returns></returns>
        private Boolean ValidaGerarNFSeEnvioV2(String arquivoEntrada, String arquivoResposta, ref String msgResultado, String nomeFunção)
        {
            // Verifica se o caminho do arquivo de entrada foi informado
            if (String.IsNullOrEmpty(arquivoEntrada))
            {
                msgResultado = nomeFunção + "Erro: o caminho do arquivo de entrada é obrigatório. Verifique a chamada da função.";
                return true;
            }

            if (!File.Exists(arquivoEntrada))
            {
                // Verifica se o arquivo de entrada existe.
                msgResultado = nomeFunção + "Erro: o arquivo de entrada, " + arquivoEntrada + ", não foi localizado. Verifique se o caminho é válido!";
                return true;
            }

            // Verifica se o caminho do arquivo de resposta foi informado
            if (String.IsNullOrEmpty(arquivoResposta))
            {
                msgResultado = nomeFunção + "Erro: é obrigatório informar o caminho do arquivo de resposta.";
                return true;
            }

            // Verificar se o caminho do arquivo de resposta existe.
            if (!Directory.Exists(Path.GetDirectoryName(arquivoResposta)))
            {
                // This message carries no function-name prefix. Path.GetDirectoryName returns an
                // empty string for a bare file name, and the directory check then fails for it.
                msgResultado = "Erro: o caminho, " + arquivoResposta + ", informado é inválido. Verifique o caminho informado!";
                return true;
            }

            // Verifica se os caminho do arquivo de entrada é difernete do arquivo de resposta
            if (arquivoEntrada.ToLower() == arquivoResposta.ToLower())
            {
                msgResultado = nomeFunção + "Erro: o caminho do arquivo de entreda não pode ser o mesmo do arquivo de resposta. Verifique a chamada da função.";
                return true;
            }

            return false;

        }
    }
}
