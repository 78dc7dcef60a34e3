using System.Security.Cryptography.X509Certificates;
using PdfSigner.Models;

namespace PdfSigner.Services;

/// <summary>
/// Lists the certificates that can sign: those with a private key in the CurrentUser and
/// LocalMachine "My" stores.
/// </summary>
public static class CertificateStoreService
{
    public static List<CertificateItem> LoadSigningCertificates()
    {
        var items = new List<CertificateItem>();
        foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
        {
            try
            {
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                foreach (var certificate in store.Certificates)
                {
                    if (certificate.HasPrivateKey)
                        items.Add(new CertificateItem(certificate, location));
                }
            }
            catch
            {
                // Store koji se ne može otvoriti preskače se.
            }
        }
        return items;
    }
}
