using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Garlerex.Util
{
    /// <summary>
    /// Busca do certificado digital no repositório "My" do usuário atual.
    /// </summary>
    internal static class PegaCertRepositorX509Store
    {
        /// <summary>
        /// Com nome, o certificado cujo Subject contém o nome informado (o Subject completo ou
        /// parte dele); sem nome, o certificado válido (com chave privada e dentro da validade)
        /// emitido mais recentemente. Não localizado: null e cStat -1.
        /// </summary>
        internal static X509Certificate2 PegarCertRepositorX509Store(out string msgResultado, out int cStat, string nomeCertificado)
        {
            X509Certificate2 certificado = null;
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                DateTime agora = DateTime.Now;
                certificado = store.Certificates.Cast<X509Certificate2>()
                    .Where(c => string.IsNullOrEmpty(nomeCertificado)
                        ? c.HasPrivateKey && c.NotBefore <= agora && c.NotAfter >= agora
                        : c.Subject.IndexOf(nomeCertificado, StringComparison.OrdinalIgnoreCase) > -1)
                    .OrderByDescending(c => c.NotBefore)
                    .FirstOrDefault();
            }
            catch (Exception)
            {
                certificado = null;
            }
            finally
            {
                store.Close();
            }

            if (certificado == null)
            {
                cStat = -1;
                msgResultado = string.IsNullOrEmpty(nomeCertificado)
                    ? "Nenhum certificado digital válido foi localizado no repositório do usuário."
                    : "Certificado digital (" + nomeCertificado + ") não localizado no repositório do usuário.";
                return null;
            }

            cStat = 0;
            msgResultado = "";
            return certificado;
        }
    }
}
