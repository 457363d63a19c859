namespace Garlerex
{
    internal static class GarlerexDLL
    {
        /// <summary>
        /// Tipo de ambiente dos webservices.
        /// </summary>
        internal static class tpAmb
        {
            internal const int PRODUCAO = 1;
            internal const int HOMOLOGACAO = 2;
        }
    }
}
