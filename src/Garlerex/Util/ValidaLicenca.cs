using System;
using Garlerex.Servicos.NFeLibraryRemoto;

namespace Garlerex.Util
{
    /// <summary>
    /// Validação da licença de uso da DLL junto ao serviço de licenças.
    /// </summary>
    internal class ValidaLicenca
    {
        internal enum Produto { NFeLibrary, CTeLibrary, NFSeLibrary }

        /// <summary>
        /// Resposta do serviço de licenças para uma licença válida.
        /// </summary>
        internal const int LICENCA_VALIDA = 1;

        internal static bool ValidarLicenca(string licenca, int tpAmbiente, Produto produto, out string msgResultado, out int cStat, bool ambienteHomologacao, string CNPJ)
        {
            FuncoesRemotas funcRemotas;
            return ValidarLicenca(licenca, tpAmbiente, produto, out msgResultado, out cStat, out funcRemotas, ambienteHomologacao, CNPJ);
        }

        /// <summary>
        /// Licença vazia é recusada na hora (cStat -1). As demais são consultadas no serviço de
        /// licenças, e só a resposta positiva dele é aceita; sem resposta (cStat -2), com erro ou
        /// com qualquer outra resposta a licença é recusada. ambienteHomologacao só é repassado ao
        /// serviço.
        /// </summary>
        internal static bool ValidarLicenca(string licenca, int tpAmbiente, Produto produto, out string msgResultado, out int cStat, out FuncoesRemotas funcRemotas, bool ambienteHomologacao, string CNPJ)
        {
            funcRemotas = new FuncoesRemotas();

            if (string.IsNullOrEmpty(licenca))
            {
                cStat = -1;
                msgResultado = "a licença de uso da DLL não foi informada.";
                return false;
            }

            try
            {
                cStat = funcRemotas.ValidarLicenca(licenca, produto.ToString(), tpAmbiente, ambienteHomologacao, CNPJ, out msgResultado);
            }
            catch (Exception ex)
            {
                cStat = -2;
                msgResultado = "não foi possível validar a licença de uso. " + ex.Message;
                return false;
            }

            if (cStat != LICENCA_VALIDA)
            {
                if (string.IsNullOrEmpty(msgResultado))
                    msgResultado = "licença de uso recusada pelo serviço de licenças.";
                return false;
            }

            return true;
        }
    }
}
