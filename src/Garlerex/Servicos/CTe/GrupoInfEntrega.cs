using System.Text;
using System.Text.RegularExpressions;

namespace Garlerex.Servicos.CTe
{
    /// <summary>
    /// Monta o grupo infEntrega do evento de insucesso na entrega do CT-e.
    /// </summary>
    internal class GrupoInfEntrega
    {
        /// <summary>
        /// Um grupo infEntrega/chNFe para cada chave de NF-e informada (várias chaves podem vir
        /// juntas, separadas por qualquer caractere que não seja dígito). Chave que não tem 44
        /// dígitos: devolve vazio e cStat -99.
        /// </summary>
        internal string InfEntrega(string NOME_FUNCAO, string chsNFeEntrega, out string msgResultado, out int cStat)
        {
            StringBuilder grupo = new StringBuilder();
            foreach (string chave in Regex.Split(chsNFeEntrega ?? "", "[^0-9]+"))
            {
                if (chave == "")
                    continue;
                if (chave.Length != 44)
                {
                    msgResultado = NOME_FUNCAO + " a chave da NFe (" + chave + ") não é válida. A chave deve ter exatos 44 dígitos.";
                    cStat = -99;
                    return "";
                }
                grupo.Append("<infEntrega><chNFe>" + chave + "</chNFe></infEntrega>");
            }

            msgResultado = "";
            cStat = 0;
            return grupo.ToString();
        }
    }
}
