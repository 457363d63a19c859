// Substituto: partes comuns dos substitutos das bibliotecas NFSe_Util, CTe_Util e NFe_Util_2G do
// fabricante, que não estão disponíveis aqui. Interno: nada daqui aparece para a biblioteca.
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Bibliotecas
{
    internal static class Comum
    {
        /// <summary>
        /// Status devolvido quando o servidor de licenças recusa a licença. É o valor que os
        /// chamadores leem como falha (EnviarIE para em 27).
        /// </summary>
        internal const int LICENCA_RECUSADA = 27;

        /// <summary>
        /// A biblioteca do fabricante consulta o servidor de licenças antes de enviar qualquer
        /// documento. Esse servidor não existe aqui e o seu substituto sempre recusa, então todo
        /// envio termina nesta recusa, sem protocolo, recibo ou autorização.
        /// </summary>
        internal static string RecusaLicenca(string nomeFuncao, string licenca, out int cStat, out string msgResultado)
        {
            cStat = LICENCA_RECUSADA;
            msgResultado = nomeFuncao + ": licença recusada pelo servidor de licenças" +
                           (string.IsNullOrEmpty(licenca) ? " (licença não informada)." : ".") + " Nada foi enviado.";
            return "";
        }

        /// <summary>
        /// Nome (Subject) do certificado válido, com chave privada, emitido mais recentemente.
        /// </summary>
        internal static bool PegaNomeCertificado(ref string nome, out string msgResultado)
        {
            X509Certificate2 cert = PegaCertificado("");
            if (cert == null)
            {
                msgResultado = "PegaNomeCertificado: nenhum certificado digital válido foi localizado.";
                return false;
            }
            nome = cert.Subject;
            msgResultado = "Certificado digital localizado.";
            return true;
        }

        /// <summary>
        /// Certificados do repositório "My" do usuário atual; com nome, os que têm o nome no
        /// Subject, sem nome, os válidos (com chave privada e dentro da validade). O emitido mais
        /// recentemente vem primeiro.
        /// </summary>
        internal static X509Certificate2 PegaCertificado(string nome)
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
            try
            {
                DateTime agora = DateTime.Now;
                return store.Certificates.Cast<X509Certificate2>()
                    .Where(c => string.IsNullOrEmpty(nome)
                        ? c.HasPrivateKey && c.NotBefore <= agora && c.NotAfter >= agora
                        : c.Subject.IndexOf(nome, StringComparison.OrdinalIgnoreCase) > -1)
                    .OrderByDescending(c => c.NotBefore)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
