/*
 * Sends a CT-e XML file to the web service named by siglaWS and writes the results to disk,
 * reporting status through out parameters. EnviarCTe first checks its inputs with ValidaEnviar and
 * reads the file. It takes the environment and the issuer id from the XML for the licence check
 * and fills in a certificate name when none is given. It then sends synchronously or
 * asynchronously. Status 100 or 103 counts as success: the service's return replaces the input
 * file, and with 100 the authorized XML is also written to arquivoAutorizado.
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
    public class Enviar
    {
        private CTe_Util.Util cte = new CTe_Util.Util();

        /// <summary>
        /// Returns true only after the send ended in 100 or 103 and every required file was
        /// written. The out values are cleared first, so an early return leaves them empty or zero
        /// unless a later step has set them.
        /// </summary>
        public bool EnviarCTe(string arquivoXMLPath, string siglaWS, out string nrReciboEnvio, string nomeCertificado, string proxy, string usuario, string senha,
            string licencaDLL, out string msgResultado, out int cdRetorno, out string retDhProtocolo, string versao, out string msgDados, bool assincrono, string arquivoAutorizado)
        {
            nrReciboEnvio = "";
            msgResultado = "";
            cdRetorno = 0;
            retDhProtocolo = "";
            msgDados = "";

            string retorno = "";
            string msgRetWSXml = null, msgRetConsultaXml = null;
            string retornoAutorizado = "";
            string wsSigla;
            int ambiente;

            arquivoXMLPath = arquivoXMLPath.Trim();
            arquivoAutorizado = arquivoAutorizado?.Trim();
            licencaDLL = licencaDLL.Trim();
            siglaWS = siglaWS.Trim();

            // ValidaEnviar returns true when a check fails, and it has already put the message,
            // prefixed with the function name, into msgResultado.
            bool lTemErro = ValidaEnviar(arquivoXMLPath, arquivoAutorizado, ref msgResultado, siglaWS, versao, assincrono, "CTeEnviar:");
            if (lTemErro)
            {
                return false;
            }

            string nfeDocXmlStr = File.ReadAllText(arquivoXMLPath);

            /*******************/
            /*Valida a LICENCA */
            /*******************/

            //Pega o CNPJ do Emitente
            wsSigla = ManipulaXML.BuscaConteudoTag(nfeDocXmlStr, "CNPJ", "emit");

            //Caso não tenha encontrado CNPJ, tenta encontrar o CPF do Emitente
            if (String.IsNullOrEmpty(wsSigla)) wsSigla = ManipulaXML.BuscaConteudoTag(nfeDocXmlStr, "CPF", "emit");

            // The environment comes from tpAmb under ide in the XML, not from a parameter, so a
            // missing or non-numeric tag stops the send.
            if (!int.TryParse(ManipulaXML.BuscaConteudoTag(nfeDocXmlStr, "tpAmb", "ide"), out ambiente))
            {
                msgResultado = "CTeEnviar:" + "Erro, não foi possível obter o ambiente do webService. Verifique o XML.";
                return false;
            }

            // The licence is checked against the emitter's CNPJ, or its CPF when no CNPJ was
            // found. The boolean argument is true only when that value equals one of the three
            // listed literals.
            if (!ValidaLicenca.ValidarLicenca(licencaDLL, ambiente, ValidaLicenca.Produto.CTeLibrary, out msgResultado, out cdRetorno, wsSigla == "00000000000001" || wsSigla == "00000000000002" || wsSigla == "00000000000003", wsSigla))
            {
                msgResultado = "CTeEnviar: " + msgResultado;
                return false;
            }

            // When no certificate name is given, PegaNomeCertificado supplies one. A result above
            // 1 aborts, with its message already in msgResultado.
            if (string.IsNullOrEmpty(nomeCertificado))
            {
                int retorno1 = cte.PegaNomeCertificado(ref nomeCertificado, ref msgResultado);
                if (retorno1 > 1)
                {
                    return false;
                }
            }

            // The synchronous call returns the authorized XML. Asynchronous mode sets cdRetorno to
            // 3 instead, so both a forced 3 and a 3 returned by the synchronous call fall through
            // to EnviaCTe below.
            if (!assincrono) { retornoAutorizado = cte.EnviaCTeSinc(siglaWS, versao, nomeCertificado, nfeDocXmlStr, ref msgDados, ref msgRetConsultaXml, ref cdRetorno, ref msgResultado, ref retorno, ref nrReciboEnvio, ref retDhProtocolo, proxy, usuario, senha, licencaDLL); }
            else { cdRetorno = 3; }

            if (cdRetorno == 3)
            {
                cdRetorno = cte.EnviaCTe(siglaWS, ref nfeDocXmlStr, ref nrReciboEnvio, nomeCertificado, versao, ref msgDados, ref msgRetWSXml, ref msgResultado, ref retorno, proxy, usuario, senha, licencaDLL);
            }

            // Any status other than 100 or 103 returns false, with the message the send left in
            // msgResultado.
            if (cdRetorno != 103 && cdRetorno != 100)
            {
                return false;
            }
            else
            {
                string gravarMsgResultado;
                // The service's return overwrites the original XML at arquivoXMLPath.
                bool gravar = ManipulaArquivos.GravarArquivo(out gravarMsgResultado, retorno, arquivoXMLPath);
                if (!gravar)
                {
                    // A write failure keeps the service message and appends the file message after
                    // a pipe, as in "msg|fileMsg".
                    msgResultado = string.Join("|", msgResultado, gravarMsgResultado);
                    return false;
                }
                else
                {
                    // Status 100 writes the authorized XML as well. With 103 only the first file
                    // is written.
                    if (cdRetorno.Equals(100))
                    {
                        gravar = ManipulaArquivos.GravarArquivo(out gravarMsgResultado, retornoAutorizado, arquivoAutorizado);

                        if (!gravar)
                        {
                            msgResultado = string.Join("|", msgResultado, gravarMsgResultado);
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first failing check, false when all pass. The checks run in this
        /// order: the XML path is given and exists; in synchronous mode only, arquivoAutorizado is
        /// given, lies in an existing directory and differs from the XML path; then siglaWS and
        /// versao are present.
        /// </summary>
        private bool ValidaEnviar(string arquivoXMLPath, string arquivoAutorizado, ref string msgResultado, string siglaWS, string versao, bool assincrono, string NOME_FUNCAO)
        {
            if (string.IsNullOrEmpty(arquivoXMLPath))
            {
                msgResultado = NOME_FUNCAO + "o parâmetro 'sArquivoXML' é obrigatório. Verifique a chamada da função.";
                return true;
            }
            else if (!System.IO.File.Exists(arquivoXMLPath))
            {
                msgResultado = NOME_FUNCAO + "o arquivo XML '" + arquivoXMLPath + "' informado não foi localizado. Verifique se o caminho é válido!";
                return true;
            }
            else
            {
                if (!assincrono)
                {
                    if (String.IsNullOrEmpty(arquivoAutorizado))
                    {
                        msgResultado = NOME_FUNCAO + "o parâmetro 'sArquivoAutorizado' é obrigatório a partir da versão 2020/01 da CTeLibrary. Verifique a chamada da função.";
                        return true;
                    }
                    else if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arquivoAutorizado)))
                    {
                        // A bare file name such as "out.xml" has an empty directory part, which
                        // Directory.Exists reports as missing, so it is rejected.
                        msgResultado = NOME_FUNCAO + "o caminho informado no parâmetro 'sArquivoAutorizado' não é válido. (" + arquivoAutorizado + ")";
                        return true;
                    }
                    else if (String.Equals(arquivoXMLPath.ToLower(), arquivoAutorizado.ToLower()))
                    {
                        // The comparison ignores case, so "C:\A\x.xml" and "c:\a\X.XML" match.
                        // Different spellings of the same file, such as a relative and an absolute
                        // path, do not match.
                        msgResultado = NOME_FUNCAO + "o arquivo informado no parâmetro 'sArquivoXML' não pode ser o mesmo informado no parâmetro 'sArquivoAutorizado'.";
                        return true;
                    }
                }

                if (string.IsNullOrEmpty(siglaWS))
                {
                    msgResultado = NOME_FUNCAO + "a sigla do WS (SP, SVRS, SCAN, SVAN, MG, etc) é obrigatória! Note que a sigla do WS não é necessariamente a sigla da UF. Se a UF não tiver servidor próprio, por exemplo a sigla será SVAN ou SVRS.";
                    return true;
                }
                else if (string.IsNullOrEmpty(versao))
                {
                    msgResultado = NOME_FUNCAO + "parâmetro 'versão' é obrigatório.";
                    return true;
                }
            }

            return false;
        }

    }
}
