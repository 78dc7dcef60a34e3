using System.Security.Cryptography.X509Certificates;

namespace PdfSigner.Models;

/// <summary>
/// Omotava X509Certificate2 te dodaje UI svojstva za prikaz u listi.
/// </summary>
public class CertificateItem
{
    public X509Certificate2 Certificate { get; }
    public StoreLocation StoreLocation { get; }

    public CertificateItem(X509Certificate2 certificate, StoreLocation storeLocation)
    {
        // Both values are fixed at construction. Every display property reads the certificate
        // again on each access.
        Certificate = certificate;
        StoreLocation = storeLocation;
    }

    /// <summary>CN iz Subjecta ili cijeli Subject ako CN nije dostupan.</summary>
    public string DisplayName => GetCN(Certificate.Subject) ?? Certificate.Subject;

    /// <summary>CN izdavatela ili cijeli Issuer ako CN nije dostupan.</summary>
    public string Issuer => GetCN(Certificate.IssuerName.Name) ?? Certificate.IssuerName.Name;
    public string Subject => Certificate.Subject;
    public DateTime NotBefore => Certificate.NotBefore;
    public DateTime NotAfter => Certificate.NotAfter;
    public string SerialNumber => Certificate.SerialNumber;
    public string Thumbprint => Certificate.Thumbprint;

    /// <summary>Oznaka store lokacije za prikaz u listi.</summary>
    public string StoreLocationLabel =>
        StoreLocation == StoreLocation.CurrentUser ? "CurrentUser" : "LocalMachine";

    public string KeyAlgorithm
    {
        get
        {
            // Any key that is not RSA is labelled ECDSA. An exception while reading the key gives
            // Nepoznato.
            try { return Certificate.GetRSAPublicKey() != null ? "RSA" : "ECDSA"; }
            catch { return "Nepoznato"; }
        }
    }

    /// <summary>Boja statusa: crvena = istekao, narančasta = uskoro istekao (30 dana), zelena = validan.</summary>
    public string StatusColor
    {
        get
        {
            var now = DateTime.Now;
            // Expiry is compared with local time. StatusText uses the same 30-day threshold, so
            // change both together. For example, NotAfter ten days ahead gives orange here and
            // "Uskoro" there.
            if (Certificate.NotAfter < now)
                return "#E74C3C";
            if (Certificate.NotAfter < now.AddDays(30))
                return "#E67E22";
            return "#27AE60";
        }
    }

    public string StatusText
    {
        get
        {
            var now = DateTime.Now;
            if (Certificate.NotAfter < now)
                return "Istekao";
            if (Certificate.NotAfter < now.AddDays(30))
                return "Uskoro";
            return "Validan";
        }
    }

    /// <summary>Ime potpisnika - CN iz Subject-a ili cijeli subject ako CN nije pronađen.</summary>
    public string SignerName
    {
        get
        {
            var name = Certificate.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(name) ? Certificate.Subject : name;
        }
    }

    /// <summary>Ima li certifikat KeyUsage NonRepudiation.</summary>
    public bool HasNonRepudiation
    {
        get
        {
            // Only the first KeyUsage extension is read. A certificate without one counts as
            // lacking NonRepudiation.
            foreach (var ext in Certificate.Extensions)
            {
                if (ext is X509KeyUsageExtension keyUsage)
                    return keyUsage.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
            }
            return false;
        }
    }

    public string NonRepudiationLabel => HasNonRepudiation ? "Da" : "Ne";

    public string NonRepudiationColor => HasNonRepudiation ? "#2980B9" : "#BDC3C7";

    private static string? GetCN(string dn)
    {
        // Takes the first CN= part, case-insensitive, so "O=Org, CN=Signer" gives "Signer". No CN
        // gives null, and callers then fall back to the full name.
        foreach (var part in dn.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }
}
