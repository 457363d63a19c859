// Substituto da classe NFe_Util_2G.Util, da biblioteca NFe_Util_2G do fabricante, que não está
// disponível aqui. Só os eventos que a Garlerex chama; todos terminam na recusa do servidor de
// licenças (ver Comum), sem protocolo.
using Bibliotecas;

namespace NFe_Util_2G
{
    public class Util
    {
        public string ev112120_ImpALCZFM(string siglaWS, int tpAmb, string nomeCertificado, string versao, int tpAutor, string CNPJCPFAutor, string cOrgaoAutor,
            string chaveNFe, string dhEvento, int nSeqEvento, string verAplic, string gConsumoZFM, ref string nProt, ref string dProt, ref string msgDados,
            ref string msgRetWS, ref int cStat, ref string msgResult, string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("ev112120_ImpALCZFM", licenca, out cStat, out msgResult);
        }

        public string ev112140_naoOcFornPagAnt(string siglaWS, int tpAmb, string nomeCertificado, string versao, int tpAutor, string CNPJCPFAutor, string cOrgaoAutor,
            string chaveNFe, string dhEvento, int nSeqEvento, string verAplic, string gItemNaoFornecido, ref string nProt, ref string dProt, ref string msgDados,
            ref string msgRetWS, ref int cStat, ref string msgResult, string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("ev112140_naoOcFornPagAnt", licenca, out cStat, out msgResult);
        }

        public string ev212120_transCredCBS(string siglaWS, int tpAmb, string nomeCertificado, string versao, int tpAutor, string CNPJCPFAutor, string cOrgaoAutor,
            string chaveNFe, string dhEvento, int nSeqEvento, string verAplic, string indAceitacao, ref string nProt, ref string dProt, ref string msgDados,
            ref string msgRetWS, ref int cStat, ref string msgResult, string proxy, string usuario, string senha, string licenca)
        {
            return Comum.RecusaLicenca("ev212120_transCredCBS", licenca, out cStat, out msgResult);
        }
    }
}
