/*
 * Runs NFe_Util_2G's ev112140_naoOcFornPagAnt event call. First it trims and validates the inputs,
 * checks the license and resolves a certificate subject when no name is given; afterwards it saves
 * the returned XML to pathXMLRetEvento. tpAmbcStatGravacao goes in as the environment and comes
 * back as the write status. A helper builds a gItemNaoFornecido fragment as a string.
 */
using System;

using Garlerex;


using NFe_Util_2G;

namespace Garlerex.Servicos.NFe
{
    public class NFeInformaNaoOcorrFornecPgtoAntecipadoEv
    {
        /// <summary>
        /// Library instance owned by this object and shared by all its calls.
        /// </summary>
        NFe_Util_2G.Util nfe = new NFe_Util_2G.Util();
        /// <summary>
        /// Yields the response XML, or "" on any failed check or when no protocol comes back. Once
        /// the library has run, tpAmbcStatGravacao reads 0 for written or skipped and -1 for a
        /// failed write; early exits leave the environment in it.
        /// </summary>
        public string NFeInformarNaoOcorrFornecPgtoAntecipadoEv(string siglaWS, ref int tpAmbcStatGravacao, string nomeCertificado, string versao,
                                            int tpAutor, string CNPJCPFAutor, string cOrgaoAutor, string chaveNFe, string dhEvento,
                                            int nSeqEvento, string verAplic, string gItemNaoFornecido, string pathXMLRetEvento, out string msgResulGravacao, out string nProt, out string dProt,
                                            out string msgDados, out string msgRetWS,
                                            out int cStat, out string msgResult, string proxy,
                                            string usuario, string senha, string licenca)
        {
            //PARAMETROS Opcionais devem ser String.Empty
            #region MyRegion

            siglaWS = siglaWS.Trim();

            // Each Trim throws on a null argument, before validation starts.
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
            if (ValidaInformaNaoOcorrFornecPgtoAntecipadoEv(ref msgResult, "NFeInformarNaoOcorrFornecPgtoAntecipadoEv:", siglaWS, versao, chaveNFe, tpAmbcStatGravacao, pathXMLRetEvento))
            {
                // A true result from the validator means invalid input; msgResult holds why and
                // cStat remains 0.
                return "";
            }

            // When the license is refused, ValidarLicenca's cStat and message are kept, and the
            // method name is prefixed to the message.
            if (!Util.ValidaLicenca.ValidarLicenca(licenca, tpAmbcStatGravacao, Util.ValidaLicenca.Produto.NFeLibrary, out msgResult, out cStat, out Servicos.NFeLibraryRemoto.FuncoesRemotas funcRemotas, true, CNPJCPFAutor))
            {
                msgResult = "NFeInformarNaoOcorrFornecPgtoAntecipadoEv: " + msgResult;
                return "";
            }

            //descobrir um certificado valido com o topo da lista o mais recente
            if (string.IsNullOrEmpty(nomeCertificado))
            {
                System.Security.Cryptography.X509Certificates.X509Certificate2 certValido = Util.PegaCertRepositorX509Store.PegarCertRepositorX509Store(out msgResult, out cStat, nomeCertificado);
                // Any lookup status other than -1 continues, and the found certificate's Subject
                // is used as the name.
                if (cStat == -1)
                    return "";
                //certificado sera o subject
                nomeCertificado = certValido.Subject;
            }

            // The ref arguments let the library overwrite protocol, messages and cStat initialised
            // above.
            RetornoXML = nfe.ev112140_naoOcFornPagAnt(siglaWS, tpAmbcStatGravacao, nomeCertificado, versao, tpAutor, CNPJCPFAutor, cOrgaoAutor,
                                             chaveNFe, dhEvento, nSeqEvento, verAplic, gItemNaoFornecido, ref nProt,
                                             ref dProt, ref msgDados, ref msgRetWS, ref cStat, ref msgResult, proxy, usuario, senha,licenca);

            tpAmbcStatGravacao = 0; //neste ponto foi usado para buscar a licença na DLL, tem que ser zerado para não confundir


            // Without a protocol number the XML is treated as failed and dropped; dProt is
            // returned as null and nProt as "".
            if (RetornoXML == "" || nProt == "")
            {
                //formatar protocolo para nulo
                dProt = null;
                return "";
            }

            //se tiver nome do diretorio
            if (pathXMLRetEvento != "")
            {
                // When the save fails, the status becomes -1 and msgResulGravacao explains why;
                // the XML is returned anyway.
                if (!Util.ManipulaArquivos.GravarArquivo(out msgResulGravacao, RetornoXML, pathXMLRetEvento))
                {
                    tpAmbcStatGravacao = -1;
                }
            }
            return RetornoXML;
        }
        /// <summary>
        /// A true result blocks the call. Checks run in the order sigla, version, key, environment;
        /// a bad path or missing folder only leaves a message and returns false.
        /// </summary>
        private bool ValidaInformaNaoOcorrFornecPgtoAntecipadoEv(ref string msgResultado, string NOME_FUNCAO, string siglaWS,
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
            // The key must be exactly 44 characters after trimming; 45 fails just like 43.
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
            // ToUpper makes the .XML match case-insensitive, so ret.Xml is accepted.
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
        /// Builds gItemNaoFornecido with nItem, vIBS, vCBS and a gControleEstoque child holding
        /// qNaoFornecida and uNaoFornecida. Doubles go through XmlConvert, so qNaoFornecida 3 is
        /// written as &lt;qNaoFornecida&gt;3&lt;/qNaoFornecida&gt; whatever the culture; the result
        /// is indented XML with no declaration.
        /// </summary>
        public string NFeGerargItemNaoFornecido(int nItem, double vIBS, double vCBS, double qNaoFornecida, string uNaoFornecida)
        {
            System.Xml.Linq.XElement x_itemNaoFornecido = new System.Xml.Linq.XElement(
                new System.Xml.Linq.XElement("gItemNaoFornecido",
                        new System.Xml.Linq.XElement("nItem", nItem),
                        new System.Xml.Linq.XElement("vIBS", vIBS),
                        new System.Xml.Linq.XElement("vCBS", vCBS),
                        new System.Xml.Linq.XElement("gControleEstoque",
                            new System.Xml.Linq.XElement("qNaoFornecida", qNaoFornecida),
                            new System.Xml.Linq.XElement("uNaoFornecida", uNaoFornecida)
                        )));

            return x_itemNaoFornecido.ToString();
        }


    }
}
