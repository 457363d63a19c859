/*
 * Runs NFe_Util_2G's ev112120_ImpALCZFM event call and stores its response. Parameters are trimmed
 * and validated and the license is checked; when no name is given, a certificate subject is
 * resolved. The returned XML is then written to pathXMLRetEvento. The ref tpAmbcStatGravacao
 * carries the environment in and the file-write status out. A separate helper builds a gConsumo
 * XML fragment as a string.
 */
using System;

using Garlerex;


using NFe_Util_2G;

namespace Garlerex.Servicos.NFe
{
    public class NFeImportaALC_ZFMNaoConvertidaIsencaoEv
    {
        /// <summary>
        /// One library instance per object, created with it and reused by every call.
        /// </summary>
        NFe_Util_2G.Util nfe = new NFe_Util_2G.Util();
        /// <summary>
        /// Returns the response XML, or "" when validation, license, certificate or protocol checks
        /// fail. After the library call tpAmbcStatGravacao is 0, or -1 if the file could not be
        /// written; an earlier return leaves the environment value in it.
        /// </summary>
        public string NFeImportarALC_ZFMNaoConvertidaIsencaoEv(string siglaWS, ref int tpAmbcStatGravacao, string nomeCertificado, string versao,
            int tpAutor, string CNPJCPFAutor, string cOrgaoAutor, string chaveNFe,
            string dhEvento, int nSeqEvento, string verAplic, string gConsumoZFM, string pathXMLRetEvento, out string msgResulGravacao, out string nProt, out string dProt,
                                                                out string msgDados, out string msgRetWS,
                                                                out int cStat, out string msgResult, string proxy,
                                                                string usuario, string senha, string licenca)
        {
            //PARAMETROS Opcionais devem ser String.Empty
            #region MyRegion

            siglaWS = siglaWS.Trim();

            // Trim runs on each string argument, so a null one throws NullReferenceException
            // before any validation.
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
            msgResulGravacao = "";
            cStat = 0;
            string RetornoXML = "";
            #endregion

            //validando parâmetros
            if (ValidaImportarALC_ZFMNaoConvertidaIsencaoEv(ref msgResult, "NFeImportarALC_ZFMNaoConvertidaIsencaoEv:", siglaWS, versao, chaveNFe, tpAmbcStatGravacao, pathXMLRetEvento))
            {
                // The validator returns true on an error and leaves the reason in msgResult; cStat
                // is still 0 on this path.
                return "";
            }

            // On a license failure, cStat and msgResult are those set by ValidarLicenca, with the
            // method name put in front of the message.
            if (!Util.ValidaLicenca.ValidarLicenca(licenca, tpAmbcStatGravacao, Util.ValidaLicenca.Produto.NFeLibrary, out msgResult, out cStat,out Servicos.NFeLibraryRemoto.FuncoesRemotas funcRemotas, true, CNPJCPFAutor))
            {
                msgResult = "NFeImportarALC_ZFMNaoConvertidaIsencaoEv: " + msgResult;
                return "";
            }

            //descobrir um certificado valido com o topo da lista o mais recente
            if (string.IsNullOrEmpty(nomeCertificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResult, out cStat, nomeCertificado);
                // Only a lookup status of -1 stops here; otherwise the certificate's Subject
                // becomes the name handed to the library.
                if (cStat == -1)
                    return "";
                //certificado sera o subject
                nomeCertificado = certValido.Subject;
            }

            // nProt, dProt, msgDados, msgRetWS, cStat and msgResult go by ref, so the library's
            // values replace the ones set above.
            RetornoXML = nfe.ev112120_ImpALCZFM(siglaWS, tpAmbcStatGravacao, nomeCertificado, versao, tpAutor, CNPJCPFAutor, cOrgaoAutor,
                                             chaveNFe, dhEvento, nSeqEvento, verAplic, gConsumoZFM, ref nProt,
                                             ref dProt, ref msgDados, ref msgRetWS, ref cStat, ref msgResult, proxy, usuario, senha,licenca);

            tpAmbcStatGravacao = 0; //neste ponto foi usado para buscar a licença na DLL, tem que ser zerado para não confundir


            // A response without a protocol number counts as failure: the XML is discarded, "" is
            // returned, and dProt becomes null while nProt stays empty.
            if (RetornoXML == "" || nProt == "")
            {
                //formatar protocolo para nulo
                dProt = null;
                return "";
            }

            //se tiver nome do diretorio
            if (pathXMLRetEvento != "")
            {
                // A write failure sets the status to -1 with the reason in msgResulGravacao, but
                // the response is still returned.
                if (!Util.ManipulaArquivos.GravarArquivo(out msgResulGravacao, RetornoXML, pathXMLRetEvento))
                {
                    tpAmbcStatGravacao = -1;
                }
            }
            return RetornoXML;
        }
        /// <summary>
        /// Returns true to stop the call. Sigla, version, key length and environment are checked in
        /// that order, and the first failure wins; path problems only set msgResultado and return
        /// false.
        /// </summary>
        private bool ValidaImportarALC_ZFMNaoConvertidaIsencaoEv(ref string msgResultado, string NOME_FUNCAO, string siglaWS,
                                                                string versao, string chaveNFe, int tipoAmbiente,
                                                                string pathXMLRetEvento)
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
            // Example: a key of 43 characters after trimming fails here; a null key never arrives,
            // because Trim already threw.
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
            // The extension test ignores case: evento.xml and EVENTO.Xml pass, evento.txt does
            // not.
            if (String.IsNullOrEmpty(pathXMLRetEvento) || !pathXMLRetEvento.ToUpper().EndsWith(".XML"))
            {
                msgResultado = NOME_FUNCAO + " local onde o arquivo XML será salvo não foi informado ou não é válido.";
                return (false);
            }

            //validar pastas de salvar, tem que existir
            if (!System.IO.Directory.Exists(System.IO.Path.GetDirectoryName(pathXMLRetEvento)))
            {
                msgResultado = NOME_FUNCAO + " o diretório '" + System.IO.Path.GetDirectoryName(pathXMLRetEvento) + "' informado não foi localizado.";
                return (false);
            }

            return (false);
        }

        /// <summary>
        /// Builds gConsumo with nItem, vIBS, vCBS and a gControleEstoque child holding qtde and
        /// unidade; the outer XElement copies the inner one. Doubles are written through XmlConvert
        /// regardless of culture, so vIBS 12.5 becomes &lt;vIBS&gt;12.5&lt;/vIBS&gt;. ToString
        /// returns indented XML with no declaration.
        /// </summary>
        public string NFeGerargConsumoZFM(int nItem, double vIBS, double vCBS, double qtde, string unidade)
        {
            System.Xml.Linq.XElement x_consumoZFM = new System.Xml.Linq.XElement(
                new System.Xml.Linq.XElement("gConsumo",
                        new System.Xml.Linq.XElement("nItem", nItem),
                        new System.Xml.Linq.XElement("vIBS", vIBS),
                        new System.Xml.Linq.XElement("vCBS", vCBS),
                        new System.Xml.Linq.XElement("gControleEstoque",
                            new System.Xml.Linq.XElement("qtde", qtde),
                            new System.Xml.Linq.XElement("unidade", unidade)
                        )));

            return x_consumoZFM.ToString();
        }
    }
}
