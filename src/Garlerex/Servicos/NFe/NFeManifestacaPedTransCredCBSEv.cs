/*
 * Runs NFe_Util_2G's ev212120_transCredCBS event call, passing the caller's indAceitacao through.
 * Inputs are trimmed, validated and checked against the license, and a certificate subject is
 * resolved when none is named. The response XML is then saved to pathXMLRetEvento.
 * tpAmbcStatGravacao is the environment on entry and the file-write status once the library has
 * run.
 */
using System;
using Garlerex;

using NFe_Util_2G;

namespace Garlerex.Servicos.NFe
{
    public class NFeManifestacaPedTransCredCBSEv
    {
        /// <summary>
        /// Library instance created with the object and used by each call.
        /// </summary>
        NFe_Util_2G.Util nfe = new NFe_Util_2G.Util();
        /// <summary>
        /// Returns the response XML, or "" on failed checks or a missing protocol. When the library
        /// has run, tpAmbcStatGravacao is 0 or, after a failed save, -1; early returns leave the
        /// environment value.
        /// </summary>
        public string NFeManifestacarPedTransCredCBSEv(string siglaWS, ref int tpAmbcStatGravacao, string nomeCertificado, string versao,
                                            int tpAutor, string CNPJCPFAutor, string cOrgaoAutor, string chaveNFe, string dhEvento,
                                            int nSeqEvento, string verAplic, string indAceitacao, string pathXMLRetEvento, out string msgResultGravacao, out string nProt, out string dProt,
                                            out string msgDados, out string msgRetWS,
                                            out int cStat, out string msgResult, string proxy,
                                            string usuario, string senha, string licenca)
        {
            //PARAMETROS Opcionais devem ser String.Empty
            #region MyRegion

            siglaWS = siglaWS.Trim();

            // A null argument makes Trim throw NullReferenceException here.
            nomeCertificado = nomeCertificado.Trim();
            versao = versao.Trim();
            verAplic = verAplic.Trim();
            chaveNFe = chaveNFe.Trim();
            dhEvento = dhEvento.Trim();
            proxy = proxy.Trim();
            usuario = usuario.Trim();
            senha = senha.Trim();
            licenca = licenca.Trim();

            //formatar CNPJCpf
            CNPJCPFAutor = Util.TrataDados.TratarCNPJCPF(CNPJCPFAutor);
            nProt = "";
            dProt = "";
            msgDados = "";
            msgRetWS = "";
            msgResult = "";
            msgResultGravacao = "";
            cStat = 0;
            string RetornoXML = "";
            #endregion

            //validando parâmetros
            if (ValidaManifestacarPedTransCredCBSEv(ref msgResult, "NFeManifestacarPedTransCredCBSEv:", siglaWS, versao, chaveNFe, tpAmbcStatGravacao, pathXMLRetEvento,indAceitacao))
            {
                // The validator returned true, so msgResult holds the reason; cStat is 0.
                return "";
            }

            // A refused license keeps ValidarLicenca's cStat and message, with the method name
            // added in front.
            if (!Util.ValidaLicenca.ValidarLicenca(licenca, tpAmbcStatGravacao, Util.ValidaLicenca.Produto.NFeLibrary, out msgResult, out cStat, out Servicos.NFeLibraryRemoto.FuncoesRemotas funcRemotas, true, CNPJCPFAutor))
            {
                msgResult = "NFeManifestacarPedTransCredCBSEv: " + msgResult;
                return "";
            }

            //descobrir um certificado valido com o topo da lista o mais recente
            if (string.IsNullOrEmpty(nomeCertificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResult, out cStat, nomeCertificado);
                // Only -1 from the lookup aborts; any other status uses the certificate's Subject
                // as the name.
                if (cStat == -1)
                    return "";
                //certificado sera o subject
                nomeCertificado = certValido.Subject;
            }

            // The by-ref outs are replaced with whatever the library sets.
            RetornoXML = nfe.ev212120_transCredCBS(siglaWS, tpAmbcStatGravacao, nomeCertificado, versao, tpAutor, CNPJCPFAutor, cOrgaoAutor,
                                             chaveNFe, dhEvento, nSeqEvento, verAplic, indAceitacao, ref nProt,
                                             ref dProt, ref msgDados, ref msgRetWS, ref cStat, ref msgResult, proxy, usuario, senha,licenca);

            tpAmbcStatGravacao = 0; //neste ponto foi usado para buscar a licença na DLL, tem que ser zerado para não confundir


            // No protocol number means failure: "" is returned, dProt is null and nProt is "".
            if (RetornoXML == "" || nProt == "")
            {
                //formatar protocolo para nulo
                dProt = null;
                return "";
            }

            //se tiver nome do diretorio
            if (pathXMLRetEvento != "")
            {
                // A failed save gives -1 and a reason in msgResultGravacao, yet the XML is still
                // returned.
                if (!Util.ManipulaArquivos.GravarArquivo(out msgResultGravacao, RetornoXML, pathXMLRetEvento))
                {
                    tpAmbcStatGravacao = -1;
                }
            }
            return RetornoXML;
        }
        /// <summary>
        /// Returns true to stop the call. Path problems fall through to the indAceitacao check:
        /// with a valid indicator the result is false and the path message stays in msgResultado,
        /// while an invalid indicator overwrites that message.
        /// </summary>
        private bool ValidaManifestacarPedTransCredCBSEv(ref string msgResultado, string NOME_FUNCAO, string siglaWS,
                                                                string versao, string chaveNFe, int tipoAmbiente,
                                                                string pathXMLRetEvento, string indAceitacao)
        {
            if (String.IsNullOrEmpty(siglaWS))
            {
                msgResultado = NOME_FUNCAO + " a sigla do WS (SP, SVRS, SCAN, SVAN, MG, etc) é obrigatória! Note que a sigla do WS não é necessariamente a sigla da UF. Se a UF não tiver servidor próprio, por exemplo a sigla será SVAN ou SVRS.";
                return (true);
            }
            if (String.IsNullOrEmpty(versao))
            {
                msgResultado = NOME_FUNCAO + " parâmetro 'versão' é obrigatório.";
                return (true);
            }
            // Length is tested after trimming; any key that is not exactly 44 characters long is
            // rejected.
            if (chaveNFe.Length != 44)
            {
                msgResultado = NOME_FUNCAO + " a chave da NF-e está em branco, ou não possui 44 caracteres.";
                return (true);
            }
            if ((tipoAmbiente != GarlerexDLL.tpAmb.PRODUCAO) && (tipoAmbiente != GarlerexDLL.tpAmb.HOMOLOGACAO))
            {
                msgResultado = NOME_FUNCAO + " o código de tipo de ambiente não é válida.";
                return (true);
            }
            // A bad path is only a warning: the acceptance check below still runs.
            if (String.IsNullOrEmpty(pathXMLRetEvento) || !pathXMLRetEvento.ToUpper().EndsWith(".XML"))
            {
                msgResultado = NOME_FUNCAO + " local onde o arquivo XML será salvo não foi informado ou não é válido.";
            }
            //validar pastas de salvar, tem que existir
            else if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(pathXMLRetEvento)))
            {
                // Reached only when the extension test passed; for example, dir\ev.xml with dir
                // absent puts dir into the message.
                msgResultado = NOME_FUNCAO + " o diretório '" + System.IO.Path.GetDirectoryName(pathXMLRetEvento) + "' informado não foi localizado.";
            }
            // The comparison is exact and untrimmed: "0" and "1" pass, while " 1" or "01" fail.
            if(indAceitacao!="0" && indAceitacao !="1")
            {
                msgResultado = NOME_FUNCAO + " o indicador de concordância não é válida. Informe 0-Não aceite ou 1-Aceite.";
                return (true);
            }


            return (false);
        }
    }
}
