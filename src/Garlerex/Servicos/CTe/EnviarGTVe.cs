/*
 * Sends a GTVe document read from an origin file and saves the signed XML to a destination file.
 * EnviarCTeGTVe trims its inputs and validates them with ValidaEnviar. It reads the origin XML for
 * the environment and the issuer CNPJ used in the licence check, and fills in a certificate name
 * if none was given. It then calls EnviaGTVe. An empty string from that call means failure;
 * otherwise the signed XML returned through retGTVeAssinadoXML is written to the destination, and
 * any failure returns false with the reason in retMsgResultado.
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
    public class EnviarGTVe
    {
        private CTe_Util.Util cte = new CTe_Util.Util();

        /// <summary>
        /// Returns true only when EnviaGTVe returned a non-empty string and the signed XML was
        /// written. cStat is left as the send set it, and this method does not test it.
        /// </summary>
        public bool EnviarCTeGTVe(string siglaWS, string versao, string nomeCertificado, out string retMsgDados, out string retMsgRetWS, out int cStat, out string retMsgResultado,
            out string retGTVeAssinadoXML, out string retNProtocolo, out string retDProtocolo, string proxy, string usuario, string senha, string licenca, string arquivoXMLPathOrigem, string arquivoXMLPathDestino)
        {
            retMsgDados = "";
            retMsgRetWS = "";
            retMsgResultado = "";
            retGTVeAssinadoXML = "";
            retNProtocolo = "";
            retDProtocolo = "";
            cStat = 0;           

            // Every string input except senha is trimmed before validation, so surrounding spaces
            // never reach the checks or the service.
            siglaWS = siglaWS.Trim();
            versao = versao.Trim();
            arquivoXMLPathOrigem = arquivoXMLPathOrigem.Trim();
            arquivoXMLPathDestino = arquivoXMLPathDestino.Trim();
            proxy = proxy.Trim();
            usuario = usuario.Trim();
            licenca = licenca.Trim();
            nomeCertificado = nomeCertificado.Trim();

            bool lTemErro = ValidaEnviar(ref retMsgResultado, siglaWS, versao, arquivoXMLPathOrigem, arquivoXMLPathDestino, "CTeGTVeEnviar:");
            if (lTemErro)
            {
                return false;
            }

            string nfeDocXmlStr = File.ReadAllText(arquivoXMLPathOrigem);

            /*******************/
            /*Valida a LICENCA */
            /*******************/

            string wsSigla;
            int ambiente;
            string gravarMsgResultado;

            //Pega o CNPJ do Emitente
            wsSigla = ManipulaXML.BuscaConteudoTag(nfeDocXmlStr, "CNPJ", "emit");

            // Only the CNPJ under emit is read, with no CPF fallback. A missing or non-numeric
            // tpAmb under ide stops the send.
            if (!int.TryParse(ManipulaXML.BuscaConteudoTag(nfeDocXmlStr, "tpAmb", "ide"), out ambiente))
            {
                retMsgResultado = "CTeGTVeEnviar:" + "Erro, não foi possível obter o ambiente do webService. Verifique o XML.";
                return false;
            }

            // The boolean argument is true only when the CNPJ equals one of the three listed
            // literals. On failure, the licence message gets the function prefix added to it.
            if (!ValidaLicenca.ValidarLicenca(licenca, ambiente, ValidaLicenca.Produto.CTeLibrary, out retMsgResultado, out cStat, wsSigla == "00000000000001" || wsSigla == "00000000000002" || wsSigla == "00000000000003", wsSigla))
            {
                retMsgResultado = "CTeGTVeEnviar: " + retMsgResultado;
                return false;
            }

            /***************
             * Certificado *
             ***************/

            if (string.IsNullOrEmpty(nomeCertificado))
            {
                // A result above 1 from the certificate lookup aborts, with its message in
                // retMsgResultado.
                int retorno = cte.PegaNomeCertificado(ref nomeCertificado, ref retMsgResultado);
                if (retorno > 1)
                {
                    return false;
                }
            }

            string retorno1 = cte.EnviaGTVe(siglaWS, versao, nomeCertificado, nfeDocXmlStr, ref retMsgDados, ref retMsgRetWS, ref cStat, ref retMsgResultado,
                                            ref retGTVeAssinadoXML, ref retNProtocolo, ref retDProtocolo, proxy, usuario, senha, licenca);
            

            // Success is judged by the returned string alone: empty means failure, and any other
            // value leads to saving.
            if (retorno1=="")
            {
                return false;
            }
            else
            {
                // The value saved is retGTVeAssinadoXML, not the returned string retorno1.
                bool gravar = ManipulaArquivos.GravarArquivo(out gravarMsgResultado, retGTVeAssinadoXML, arquivoXMLPathDestino);
                if (!gravar)
                {
                    // On a write failure both messages are kept, joined by a pipe.
                    retMsgResultado = string.Join("|", retMsgResultado, gravarMsgResultado);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true at the first failing check, with the message in retMsgResultado. The checks
        /// run in order: siglaWS, versao, the origin path given and existing, the destination given
        /// with an existing directory, and origin differing from destination regardless of case.
        /// </summary>
        private bool ValidaEnviar(ref string retMsgResultado, string siglaWS, string versao, string arquivoXMLPathOrigem, string arquivoXMLPathDestino, string NOME_FUNCAO)
        {
            if (string.IsNullOrEmpty(siglaWS))
            {
                retMsgResultado = NOME_FUNCAO + " a sigla do WS (SP, SVRS, etc) é obrigatória! Note que a sigla do WS não é necessariamente a sigla da UF. Se a UF não tiver servidor próprio, por exemplo a sigla será SVRS.";
                return true;
            }
            else if (string.IsNullOrEmpty(versao))
            {
                retMsgResultado = NOME_FUNCAO + " parâmetro 'versão' é obrigatório.";
                return true;
            }
            else if (string.IsNullOrEmpty(arquivoXMLPathOrigem))
            {
                retMsgResultado = NOME_FUNCAO + " o parâmetro 'sArquivoXMLPathOrigem' é obrigatório. Verifique a chamada da função.";
                return true;
            }
            else if (!System.IO.File.Exists(arquivoXMLPathOrigem))
            {
                retMsgResultado = NOME_FUNCAO + " o arquivo XML '" + arquivoXMLPathOrigem + "' informado não foi localizado. Verifique se o caminho é válido!";
                return true;
            }
            else if (string.IsNullOrEmpty(arquivoXMLPathDestino))
            {
                retMsgResultado = NOME_FUNCAO + " local onde o arquivo XML será salvo não foi informado.";
                return true;
            }
            else if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(arquivoXMLPathDestino)))
            {
                // A destination with no directory part, such as "saida.xml", gives an empty
                // directory name and fails here.
                retMsgResultado = NOME_FUNCAO + " o diretório '" + System.IO.Path.GetDirectoryName(arquivoXMLPathDestino) + "' informado não foi localizado.";
                return true;
            }
            else if (String.Equals(arquivoXMLPathOrigem.ToLower(), arquivoXMLPathDestino.ToLower()))
            {
                retMsgResultado = NOME_FUNCAO + " o arquivo informado no parâmetro 'sArquivoXMLPathOrigem' não pode ser o mesmo informado no parâmetro 'sArquivoXMLPathDestino'.";
                return true;
            }

            return false;
        }

    }
}
