/*
 * Sends the disagreement (desacordo) event for a CT-e on behalf of the taker. It returns the event
 * XML, or an empty string on any failure. EnviarPrestDesacordoCTe trims its inputs and reduces the
 * taker CNPJ to digits. It checks the licence against that CNPJ, fills in the certificate,
 * validates the parameters and calls EnviaPrestDesacordo. On status 135 the result is saved to
 * arquivoDestino; a save failure is added to msgResultado, but the XML is still returned.
 */
using Garlerex.Util;
using CTe_Util;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garlerex.Servicos.CTe
{
    public class EnviarPrestDesacordo
    {
        private CTe_Util.Util cte = new CTe_Util.Util();

        /// <summary>
        /// Status and messages come back through the out values. A non-empty return happens only
        /// with status 135.
        /// </summary>
        public string EnviarPrestDesacordoCTe(string siglaWS, int ambiente, string nomeCertificado, string versao, string arquivoDestino, out string msgDadosXml, out string msgRetWSXml,
            out int cStat, out string msgResultado, string chaveCTe, string CNPJTomador, string xObs, string dhEvento, out string nProtocolo, out string retDhProtocolo,
            string proxy, string usuario, string senha, string licencaDLL)
        {
            string retorno = "";

            msgResultado = "";
            msgDadosXml = "";
            msgRetWSXml = "";
            cStat = 0;
            nProtocolo = "";
            retDhProtocolo = "";
            arquivoDestino = arquivoDestino.Trim();
            licencaDLL = licencaDLL.Trim();
            siglaWS = siglaWS.Trim();
            chaveCTe = chaveCTe.Trim();
            xObs = xObs.Trim();
            dhEvento = dhEvento.Trim();
            versao = versao.Trim();
            // Only digits are kept, so "11.111.111/0001-11" becomes "11111111000111". That
            // 14-digit value is used for the licence flag, for validation and for the event.
            CNPJTomador = TrataDados.RetornaApenasNumeros(CNPJTomador);

            //******************
            //Valida Licença
            //******************

            string TokenLicenca = licencaDLL;
            int TipoAmbiente = ambiente;
            // Set to 1 only when the digits equal one of the three listed literals; it becomes the
            // boolean licence argument.
            int AmbienteHomologacao = CNPJTomador == "00000000000001" || CNPJTomador == "00000000000002" || CNPJTomador == "00000000000003" ? 1 : 0;
            
            // The licence is checked before the parameters, so a licence failure is reported even
            // when other arguments are also invalid.
            if (!ValidaLicenca.ValidarLicenca(TokenLicenca, TipoAmbiente, ValidaLicenca.Produto.CTeLibrary, out msgResultado, out cStat, AmbienteHomologacao == 1, CNPJTomador))
            {
                msgResultado = "CTeEnviarPrestDesacordo " + msgResultado;
                return "";
            }

            //******************
            //Certificado
            //******************

            if (string.IsNullOrEmpty(nomeCertificado))
            {
                // A result above 1 from the certificate lookup returns an empty string, with its
                // message in msgResultado.
                int retorno1 = cte.PegaNomeCertificado(ref nomeCertificado, ref msgResultado);
                if (retorno1 > 1)
                {
                    return "";
                }
            }

            //******************
            //Valida Parâmetros
            //******************

            bool lTemErro = ValidaParametros(arquivoDestino, ambiente, chaveCTe, CNPJTomador, xObs, ref msgResultado, siglaWS, versao, "CTeEnviarPrestDesacordo");
            if (lTemErro)
            {
                return "";
            }

            //******************

            retorno = cte.EnviaPrestDesacordo(siglaWS, ambiente, nomeCertificado, versao, ref msgDadosXml, ref msgRetWSXml, ref cStat, ref msgResultado, chaveCTe, 
                CNPJTomador, xObs, dhEvento, ref nProtocolo, ref retDhProtocolo, proxy, usuario, senha, licencaDLL);

            // Any status other than 135 returns an empty string and drops whatever the send
            // returned; the service message stays in msgResultado.
            if (cStat == 135)
            {
                bool gravar;
                string msgResultArquivo;
                gravar = Garlerex.Util.ManipulaArquivos.GravarArquivo(out msgResultArquivo, retorno, arquivoDestino);
                // A failed save does not change the result; the file message is appended after a
                // pipe.
                if (!gravar) { msgResultado = msgResultado.Trim() + "|" + msgResultArquivo.Trim(); }
            }
            else
            {
                return "";
            }

            return retorno;
        }

        /// <summary>
        /// Returns true at the first failing check, with the message in msgResultado. The checks
        /// cover, in order: a destination given with an existing directory, ambiente set to
        /// production or homologation, a key of exactly 44 characters, a CNPJ of 14 digits, an xObs
        /// of 15 to 255 characters, then siglaWS and versao.
        /// </summary>
        private bool ValidaParametros(string arquivoDestino, int ambiente, string chaveCTe, string CNPJTomador, string xObs, ref string msgResultado, string siglaWS, string versao, string NOME_FUNCAO)
        {
            if (string.IsNullOrEmpty(arquivoDestino))
            {
                msgResultado = NOME_FUNCAO + ": local onde o arquivo XML será salvo não foi informado.";
                return true;
            }
            else if (!Directory.Exists(Path.GetDirectoryName(arquivoDestino)))
            {
                msgResultado = NOME_FUNCAO + ": o diretório '" + System.IO.Path.GetDirectoryName(arquivoDestino) + "' informado não foi localizado.";
                return true;
            }
            else if (ambiente != GarlerexDLL.tpAmb.PRODUCAO && ambiente != GarlerexDLL.tpAmb.HOMOLOGACAO)
            {
                msgResultado = NOME_FUNCAO + ": a informação do parâmetro 'iTpAmbiente' (" + ambiente.ToString() + ") não é válida! Deve ser informado o código 1 para ambiente de produção ou 2 para ambiente de homologação";
                return true;
            }
            else if (chaveCTe.Length != 44)
            {
                msgResultado = NOME_FUNCAO + ": a chave de CT-e informada no parâmetro 'sChaveCte' (" + chaveCTe + ") não é válida!";
                return true;
            }
            else if (CNPJTomador.Length != 14)
            {
                msgResultado = NOME_FUNCAO + ": o CNPJ do tomado, informado no parâmetro 'sCNPJ' (" + CNPJTomador + ") não é válida!";
                return true;
            }
            else if (xObs.Length  < 15 || xObs.Length > 255)
            {
                // xObs is measured after trimming, so leading and trailing spaces do not count
                // toward the 15-character minimum.
                msgResultado = NOME_FUNCAO + ": a informação do parâmetro 'sxObservação' (" + xObs + ") não é válida! Deve ter entre 15 e 255 caracteres.";
                return true;
            }
            else if (string.IsNullOrEmpty(siglaWS))
            {
                msgResultado = NOME_FUNCAO + ": a sigla do WS (SP, SVRS, SCAN, SVAN, MG, etc) é obrigatória! Note que a sigla do WS não é necessariamente a sigla da UF. Se a UF não tiver servidor próprio, por exemplo a sigla será SVAN ou SVRS.";
                return true;
            }
            else if (string.IsNullOrEmpty(versao))
            {
                msgResultado = NOME_FUNCAO + ": parâmetro 'versão' é obrigatório.";
                return true;
            }

            return false;
        }

    }
}
