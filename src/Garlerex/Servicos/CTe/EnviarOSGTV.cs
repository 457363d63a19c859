/*
 * Sends the GTV information event for a CT-e and saves the protocol XML. EnviarOsCTeGTV trims
 * three inputs, validates them with ValidaEnviar and fills in a certificate name when none is
 * given. It then passes everything, including the licence and the GTV group argument, to
 * EnviaInfGTV. Only status 135 leads to writing the returned XML to arquivoXMLPath and to a true
 * result.
 */
using Garlerex.Util;
using CTe_Util;
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garlerex.Servicos.CTe
{
    public class EnviarOSGTV
    {
        private CTe_Util.Util cte = new CTe_Util.Util();

        /// <summary>
        /// Returns true only for status 135 with the file written. The licence is handed to
        /// EnviaInfGTV; this method makes no ValidarLicenca call of its own.
        /// </summary>
        public bool EnviarOsCTeGTV(out string RetXMLProtocolo, string siglaWS, int tipoAmbiente, string nomeCertificado, string versao, out string retMsgDados, out string retMsgRetWS,
            out int cStat, out string retMsgResultado, string chaveCTe, int nroInfGTV, string dhEvento, out string retNProtocolo, out string retDProtocolo, 
            string proxy, string usuario, string senha, string licenca, string arquivoXMLInfGTV, string arquivoXMLPath)
        {
            retMsgDados = "";
            retMsgRetWS = "";
            retMsgResultado = "";
            retNProtocolo = "";
            retDProtocolo = "";
            cStat = 0;
            RetXMLProtocolo = "";

            // Only siglaWS, versao and arquivoXMLPath are trimmed. arquivoXMLInfGTV and chaveCTe
            // go to the service as given.
            siglaWS = siglaWS.Trim();
            versao = versao.Trim();
            arquivoXMLPath = arquivoXMLPath.Trim();

            bool lTemErro = ValidaEnviar(arquivoXMLInfGTV, ref retMsgResultado, siglaWS, versao, arquivoXMLPath);
            if (lTemErro)
            {
                return false;
            }

            if (string.IsNullOrEmpty(nomeCertificado))
            {
                int retorno = cte.PegaNomeCertificado(ref nomeCertificado, ref retMsgResultado);
                if (retorno > 1)
                {
                    return false;
                }
            }

            // RetXMLProtocolo keeps the returned XML even when the status is not 135, so the
            // caller can still read it after a false result.
            RetXMLProtocolo = cte.EnviaInfGTV(siglaWS, tipoAmbiente, nomeCertificado, versao, ref retMsgDados, ref retMsgRetWS, ref cStat, ref retMsgResultado,
                                            chaveCTe, nroInfGTV, arquivoXMLInfGTV, dhEvento, ref retNProtocolo, ref retDProtocolo, proxy, usuario, senha, licenca);

            if (cStat != 135)
            {
                return false;
            }
            else
            {
                string gravarMsgResultado;
                bool gravar = ManipulaArquivos.GravarArquivo(out gravarMsgResultado, RetXMLProtocolo, arquivoXMLPath);
                if (!gravar)
                {
                    // A write failure keeps the service message and appends the file message after
                    // a pipe.
                    retMsgResultado = string.Join("|", retMsgResultado, gravarMsgResultado);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first failing check: the GTV group argument, siglaWS, versao, the
        /// destination path, then the destination directory. The GTV argument is compared only with
        /// the empty string.
        /// </summary>
        private bool ValidaEnviar(string arquivoXMLInfGTV, ref string retMsgResultado, string siglaWS, string versao, string arquivoXMLPath)
        {
            if(arquivoXMLInfGTV == "")
            {
                retMsgResultado = "CTeOSEnviaGTV: obrigatório informar o grupo de informações do GTV.";
                return true;
            }
            else if (String.IsNullOrEmpty(siglaWS))
            {
                retMsgResultado = "CTeOSEnviaGTV: a sigla do WS (SP, SVRS, MG, etc) é obrigatória! Note que a sigla do WS não é necessariamente a sigla da UF. Se a UF não tiver servidor próprio, por exemplo a sigla será SVRS ou SVRS.";
                return true;
            }
            else if (String.IsNullOrEmpty(versao))
            {
                retMsgResultado = "CTeOSEnviaGTV: parâmetro 'versão' é obrigatório.";
                return true;
            }
            else if (String.IsNullOrEmpty(arquivoXMLPath))
            {
                retMsgResultado = "CTeOSEnviaGTV: local onde o arquivo XML será salvo não foi informado.";
                return true;
            }
            else if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arquivoXMLPath)))
            {
                // A destination without a directory part gives an empty name, which
                // Directory.Exists reports as missing.
                retMsgResultado = "CTeOSEnviaGTV: o diretório '" + System.IO.Path.GetDirectoryName(arquivoXMLPath) + "' informado não foi localizado.";
                return true;
            }

            return false;
        }

    }
        
}
