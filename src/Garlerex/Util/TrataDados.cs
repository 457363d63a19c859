using System.Text;

namespace Garlerex.Util
{
    /// <summary>
    /// Tratamento dos dados informados pelo usuário.
    /// </summary>
    internal static class TrataDados
    {
        /// <summary>
        /// Devolve apenas os dígitos do texto informado.
        /// </summary>
        internal static string RetornaApenasNumeros(string texto)
        {
            StringBuilder numeros = new StringBuilder();
            if (texto != null)
            {
                foreach (char c in texto)
                {
                    if (c >= '0' && c <= '9')
                        numeros.Append(c);
                }
            }
            return numeros.ToString();
        }

        /// <summary>
        /// Devolve apenas os dígitos do CNPJ/CPF. Um CNPJ (14 dígitos) ou CPF (11 dígitos) com
        /// dígito verificador errado devolve vazio; outros tamanhos voltam só com os dígitos.
        /// </summary>
        internal static string TratarCNPJCPF(string CNPJCPF)
        {
            string numeros = RetornaApenasNumeros(CNPJCPF);

            if (numeros.Length == 14)
            {
                int[] peso1 = { 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
                int[] peso2 = { 6, 5, 4, 3, 2, 9, 8, 7, 6, 5, 4, 3, 2 };
                if (DigitoVerificador(numeros, peso1) != numeros[12] - '0' || DigitoVerificador(numeros, peso2) != numeros[13] - '0')
                    return "";
            }
            else if (numeros.Length == 11)
            {
                int[] peso1 = { 10, 9, 8, 7, 6, 5, 4, 3, 2 };
                int[] peso2 = { 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 };
                if (DigitoVerificador(numeros, peso1) != numeros[9] - '0' || DigitoVerificador(numeros, peso2) != numeros[10] - '0')
                    return "";
            }

            return numeros;
        }

        /// <summary>
        /// Dígito verificador (módulo 11) dos primeiros peso.Length dígitos.
        /// </summary>
        private static int DigitoVerificador(string numeros, int[] peso)
        {
            int soma = 0;
            for (int i = 0; i < peso.Length; i++)
                soma += (numeros[i] - '0') * peso[i];
            int resto = soma % 11;
            return resto < 2 ? 0 : 11 - resto;
        }
    }
}
