using System;
using System.IO;
using System.Text;

namespace Garlerex.Util
{
    /// <summary>
    /// Gravação dos arquivos gerados pela DLL.
    /// </summary>
    internal static class ManipulaArquivos
    {
        /// <summary>
        /// Grava o conteúdo no arquivo (UTF-8, substituindo o arquivo existente). Devolve false,
        /// com a mensagem do erro, quando não consegue gravar.
        /// </summary>
        internal static bool GravarArquivo(out string msgResultado, string conteudo, string path)
        {
            try
            {
                File.WriteAllText(path, conteudo, new UTF8Encoding(false));
                msgResultado = "";
                return true;
            }
            catch (Exception ex)
            {
                msgResultado = "Erro ao gravar o arquivo " + path + ": " + ex.Message;
                return false;
            }
        }
    }
}
