/*
 * Product variant of the IBPT tax-burden lookup: the constructor stores the search type in the
 * inherited tpPesquisa, and the query forwards every argument unchanged to the base class.
 */
using Garlerex.Servicos.Shared;

namespace Garlerex.Servicos.NFe
{
    public class BuscarCargaTributariaIBPTProduto : BuscarCargaTributariaIBPT
    {
        public BuscarCargaTributariaIBPTProduto(int tpPesquisa)
        {
            this.tpPesquisa = tpPesquisa;
        }
        /// <summary>
        /// new hides the base method instead of overriding it, but both paths run the same base
        /// logic.
        /// </summary>
        public new bool ConsultaCargaTributaria(string token, string CNPJ, string Ncm,
            string uf,
            string codExcecaoNCM,
            string descricao,
            string unidade,
            string valor,
            string gtin, 
            string licenca, out string retXml, out int cStat, out string msgResultado, int nTentativa)
        {
            return base.ConsultaCargaTributaria(token,CNPJ,  Ncm,
             uf,
             codExcecaoNCM,
             descricao,
             unidade,
             valor,
             gtin,
             licenca, out retXml, out cStat, out msgResultado, nTentativa);
        }
    }
}
