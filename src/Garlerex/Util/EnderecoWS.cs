using System;

namespace Garlerex.Util
{
    /// <summary>
    /// Endereço dos webservices. Com a variável de ambiente GARLEREX_URL_WS informada (por exemplo
    /// http://127.0.0.1:8091), todo endereço chamado mantém o caminho e a consulta, mas usa o
    /// protocolo, o servidor e a porta dela; sem ela, o endereço é usado como está.
    /// </summary>
    internal static class EnderecoWS
    {
        internal const string VARIAVEL_URL_WS = "GARLEREX_URL_WS";

        internal static string Ajustar(string url)
        {
            string urlWS = Environment.GetEnvironmentVariable(VARIAVEL_URL_WS);
            if (string.IsNullOrEmpty(urlWS) || string.IsNullOrEmpty(url))
                return url;

            Uri destino = new Uri(urlWS);
            UriBuilder endereco = new UriBuilder(url);
            endereco.Scheme = destino.Scheme;
            endereco.Host = destino.Host;
            endereco.Port = destino.Port;
            return endereco.Uri.AbsoluteUri;
        }
    }
}
