using System;
using System.IO;
using Garlerex.Util;

namespace Garlerex.Servicos.NFSe
{
    /// <summary>
    /// Reads a lot file that was already sent and asks the city service for that lot's processing
    /// status.
    /// </summary>
    public class ConsultaSituacaoLoteRPS
    {
        private NFSe_Util.Util NFSe = new NFSe_Util.Util();

        /// <summary>
        /// Consulta a situação do lote enviado anteriormente. Consultando o retorno do processamento do Lote
        /// </summary>
        /// <param name="certificado">Certificado digital ICP/BR</param>
        /// <param name="tpAmbiente"><br>1-Produção</br><br>2-Homologação</br></param>
        /// <param name="versao">versao do xml</param>
        /// <param name="xmlEnvio">arquivo xml de envio</param>
        /// <param name="arquivoLote">Nome completo com o caminho do arquivo que foi enviado para a prefeitura</param>
        /// <param name="xmlRetorno">Conteudo do arquivo de retorno</param>
        /// <param name="cStat">Código interno de uso no dll de retorno da geração do xml</param>
        /// <param name="msgResultado">Messagem de retorno da geração do xml</param>
        /// <param name="CNPJPrestador">CNPJ prestador do serviço</param>
        /// <param name="IMPrestador">Inscrição Municipal Prestador</param>
        /// <param name="protocolo">número do protocolo retornado no envio do lote. RetEnviLoteRPS/Protocolo</param>
        /// <param name="nrLote">Número do lote enviado. RetEnviLoteRPS/NumeroLote</param>
        /// <param name="situacao">Contem a situação do lote (CondicaoConsulta.6=Processado com sucesso)</param>
        /// <param name="listaMensagemRetorno">Lista de mensagem de erro se houver CondicaoConsulta.5=Processado com erro</param>
        /// <returns></returns>
        public Boolean ConsultarSituacaoLoteRPS(String cdMunicipio, String certificado, int tpAmbiente, String versao, out String xmlEnvio, string arquivoLote, out String xmlRetorno, out int cStat, out string msgResultado, string CNPJPrestador, string IMPrestador, string protocolo, out string nrLote, out string situacao, out string listaMensagemRetorno, String proxy, String usuario, String senha, String licenca)
        {
            xmlRetorno = "";
            msgResultado = "";
            listaMensagemRetorno = "";
            nrLote = "";
            situacao = "";
            xmlEnvio = "";
            cStat = 0;

            // Inputs are trimmed before validation, so a path padded with spaces still passes the
            // File.Exists check.
            certificado = certificado.Trim();
            versao = versao.Trim();
            // Only the digits of the CNPJ are kept. The licence check and the service both receive
            // this digits-only form.
            CNPJPrestador = TrataDados.RetornaApenasNumeros(CNPJPrestador);
            IMPrestador = IMPrestador.Trim();
            protocolo = protocolo.Trim();
            arquivoLote = arquivoLote.Trim();

            // File and environment checks come before the certificate lookup and the licence
            // check. A missing file fails quickly, with no certificate-store access.
            if (this.ValidaConsultarSituacaoLoteRPS("NFSeConsultaSituacaoLoteRPS:", tpAmbiente, arquivoLote, ref msgResultado))
                return false;

            if (String.IsNullOrWhiteSpace(certificado))
            {
                // Any status above 5402 from the lookup ends the call, and the lookup's message is
                // returned.
                cStat = this.NFSe.PegaNomeCertificado(ref certificado, out msgResultado);
                if (cStat > 5402)
                {
                    return false;
                }
            }

            // The fifth argument is true for the listed municipality code or CNPJs. The comparison
            // uses the digits-only CNPJ.
            if (!ValidaLicenca.ValidarLicenca(licenca, tpAmbiente, ValidaLicenca.Produto.NFSeLibrary, out msgResultado, out cStat, (cdMunicipio == "3501608" || CNPJPrestador == "05164989000192" || CNPJPrestador == "02449691000130" || CNPJPrestador == "07728545000168"), CNPJPrestador))
            {
                msgResultado = "NFSeConsultaSituacaoLoteRPS: " + msgResultado;
                return false;
            }

            // The whole lot file is read into memory. It is passed by reference, so the service
            // may replace xmlEnvio with the message it actually sent.
            xmlEnvio = File.ReadAllText(arquivoLote);
            xmlRetorno = this.NFSe.ConsultaSituacaoLoteRPS(cdMunicipio, certificado, tpAmbiente, versao, ref xmlEnvio, out cStat, out msgResultado, CNPJPrestador, IMPrestador, protocolo, out nrLote, out situacao, out listaMensagemRetorno, proxy, usuario, senha, licenca);
            // Any status other than 5000 returns false, but xmlRetorno and the other outputs keep
            // whatever the service produced.
            if (cStat != 5000)
                return false;

            return true;
        }

        /// <summary>
        /// Valida os parametros passados
        /// </summary>
        /// <param name="NOME_FUNCAO">Recebe o nome da função para colocar no retorno. Exemplo: NFSeTransmitirLoteSync_v2()</param>
        /// <param name="tpAmbiente">1-Produção 2-Homologação</param>
        /// <param name="arquivoLote">arquivo do lote enviado</param>
        /// <param name="msgResultado">Recebe um retorno da situação</param>
        /// <returns></returns>
        private Boolean ValidaConsultarSituacaoLoteRPS(String NOME_FUNCAO, int tpAmbiente, string arquivoLote, ref string msgResultado)
        {
            // *=== tpAmbiente =================================================================================================
            // 1 - Produção
            // 2 - Homologação
            if (!(tpAmbiente == GarlerexDLL.tpAmb.PRODUCAO || tpAmbiente == GarlerexDLL.tpAmb.HOMOLOGACAO))
            {
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return true;
            }

            // An empty path is checked first so the message reports that the path is missing
            // rather than a File.Exists failure.
            if (String.IsNullOrEmpty(arquivoLote) || !File.Exists(arquivoLote))
            {
                msgResultado = NOME_FUNCAO + " Arquivo " + arquivoLote + " não localizado!";
                return true;
            }

            return false;
        }
    }
}
