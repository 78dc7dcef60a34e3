/*
 * Holds the result of validating one PDF signature. Fixed facts from the first validation pass are
 * init-only. Revocation state for the signer and the timestamp authority can be set later, and
 * each set raises PropertyChanged for that property and for every status property derived from it.
 * Derived properties combine signature validity, revocation results and whether the last signature
 * leaves uncovered content. From these they give an effective status, warning flags, and badge
 * colours and texts. Small display wrappers for DSS certificates, CRLs and OCSP responses follow
 * the class.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;

namespace PdfSigner.Models;

public class PdfSignatureValidationDetail : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName lets a setter call Notify() with no argument and still send its own
    /// property name. Derived properties have no setter, so their names must be passed explicitly.
    /// </summary>
    private void Notify([CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    // --- Immutabilna polja iz inicijalne validacije ---
    public int Index { get; init; }
    public bool IsSignatureValid { get; init; }
    public string? Error { get; init; }
    public bool IsLastSignature { get; init; }
    public bool HasVisibleRect { get; init; }
    public int SignaturePage { get; init; }
    public double SigX { get; init; }
    public double SigY { get; init; }
    public double SigWidth { get; init; }
    public double SigHeight { get; init; }
    public bool CoversWholeDocument { get; init; }
    public bool HasEmbeddedRevocationData { get; init; }
    public string? Reason { get; init; }
    public string? Location { get; init; }
    public string? SignerSubject { get; init; }
    public string? SignerIssuer { get; init; }
    public DateTime? CertNotBefore { get; init; }
    public DateTime? CertNotAfter { get; init; }
    public string? CertThumbprint { get; init; }
    public bool IsCertExpired { get; init; }
    public bool IsCertTrusted { get; init; }
    public string? CertChainStatusDetails { get; init; }
    public X509Certificate2? EmbeddedCertificate { get; init; }

    // Vlastiti ili DSS certifikati
    public bool HasDssCertificates => DssCertificates.Count > 0;

    /// <summary>
    /// A new list of wrappers is built on every read, so each get returns fresh DssCertItem
    /// objects.
    /// </summary>
    public IReadOnlyList<DssCertItem> DssCertItems =>
        DssCertificates.Select(c => new DssCertItem(c)).ToList();
    public bool HasDssCrlItems => DssCrlItems.Count > 0;
    public bool HasDssOcspItems => DssOcspItems.Count > 0;

    // Ime potpisnika
    public string SignerIssuedTo
    {
        get
        {
            var name = EmbeddedCertificate?.GetNameInfo(X509NameType.SimpleName, false);
            // Falls back to SignerSubject when there is no embedded certificate or it has no
            // simple name; in that case the result is whatever SignerSubject holds, including
            // null.
            return string.IsNullOrEmpty(name) ? SignerSubject! : name!;
        }
    }

    // NonRepudiation (iz embedded certifikata)
    public bool SignerHasNonRepudiation
    {
        get
        {
            if (EmbeddedCertificate is null) return false;
            // Only the first KeyUsage extension found decides the result; a certificate without
            // any KeyUsage extension yields false.
            foreach (var ext in EmbeddedCertificate.Extensions)
            {
                if (ext is X509KeyUsageExtension ku)
                    return ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation);
            }
            return false;
        }
    }
    public string NonRepudiationLabel => SignerHasNonRepudiation ? "Neporecivost" : "Bez neporecivosti";
    public string NonRepudiationColor => SignerHasNonRepudiation ? "#2980B9" : "#BDC3C7";

    public string? SignatureAlgorithm { get; init; }
    public string? DigestAlgorithm { get; init; }
    public int DssCrlCount { get; init; }
    public int DssOcspCount { get; init; }
    public int DssCertCount { get; init; }

    // Timestamp
    public DateTime? SigningTime { get; init; }
    public bool HasTimestamp { get; init; }
    public DateTime? TimestampTime { get; init; }
    public string? TimestampSignerSubject { get; init; }
    public X509Certificate2? TimestampCertificate { get; init; }

    // --- UI stan ---
    private bool _isHovered;
    public bool IsHovered
    {
        get => _isHovered;
        // The equality guard avoids raising PropertyChanged when the value did not change.
        set { if (_isHovered == value) return; _isHovered = value; Notify(); }
    }

    private bool _isExpanded;
    public bool IsExpanded
    {
        get => _isExpanded;
        // ExpandChevron is derived from IsExpanded, so its change is raised here as well.
        set { if (_isExpanded == value) return; _isExpanded = value; Notify(); Notify(nameof(ExpandChevron)); }
    }

    public string ExpandChevron => IsExpanded ? "▲" : "▼";

    // --- Reaktivan stan revokacije ---
    // Promjena stanja provjere ili rezultata povlačenja podiže sve computed property-je statusa.
    private bool _isCheckingRevocation;
    public bool IsCheckingRevocation
    {
        get => _isCheckingRevocation;
        // Unlike the UI-state setters, the revocation setters have no equality guard, so every
        // assignment re-raises all derived status properties, even when the value is the same.
        set { _isCheckingRevocation = value; Notify(); NotifyOverallStatus(); }
    }

    private bool _hasRevocationResult;
    public bool HasRevocationResult
    {
        get => _hasRevocationResult;
        set { _hasRevocationResult = value; Notify(); NotifyOverallStatus(); }
    }

    private bool _isRevocationValid;
    public bool IsRevocationValid
    {
        get => _isRevocationValid;
        set { _isRevocationValid = value; Notify(); NotifyOverallStatus(); }
    }

    private string? _revocationStatusText;
    public string? RevocationStatusText
    {
        get => _revocationStatusText;
        // The status texts feed no derived property, so only their own change is raised.
        set { _revocationStatusText = value; Notify(); }
    }

    private bool _isTsaCheckingRevocation;
    public bool IsTsaCheckingRevocation
    {
        get => _isTsaCheckingRevocation;
        set { _isTsaCheckingRevocation = value; Notify(); NotifyOverallStatus(); }
    }

    private bool _tsaHasRevocationResult;
    public bool TsaHasRevocationResult
    {
        get => _tsaHasRevocationResult;
        set { _tsaHasRevocationResult = value; Notify(); NotifyOverallStatus(); }
    }

    private bool _isTsaRevocationValid;
    public bool IsTsaRevocationValid
    {
        get => _isTsaRevocationValid;
        set { _isTsaRevocationValid = value; Notify(); NotifyOverallStatus(); }
    }

    private string? _tsaRevocationStatusText;
    public string? TsaRevocationStatusText
    {
        get => _tsaRevocationStatusText;
        set { _tsaRevocationStatusText = value; Notify(); }
    }

    // --- Revocation computed (s obzirom na reaktivne podatke) ---
    public bool IsSignerRevoked => HasRevocationResult && !IsRevocationValid;
    /// <summary>
    /// A signer or TSA counts as revoked only once a result exists and that result is not valid.
    /// While no check has been run, both report false, so an unchecked certificate is not treated
    /// as revoked.
    /// </summary>
    public bool IsTsaRevoked => TsaHasRevocationResult && !IsTsaRevocationValid;

    // --- Autoritativni overall status (lokalni sadržaj + revocacije) ---
    // Ispravnost potpisa govori samo o lokalnom sadržaju dokumenta —
    // ne provjerava je li certifikat povučen.
    // Sumnjiv sadržaj: posljednji potpis ne pokriva cijeli dokument, nema ugrađenih podataka o povlačenju,
    // i nema Document Timestamp (ETSI.RFC3161) koji bi trajno pečatirao stanje cijelog dokumenta.
    private bool IsUncoveredContentSuspicious =>
        IsLastSignature && !CoversWholeDocument && !HasEmbeddedRevocationData && !IsDocumentTimestamp;

    /// <summary>
    /// For example, a valid signature whose signer check came back not valid gives false, and so
    /// does a valid last signature that does not cover the whole document and has no embedded
    /// revocation data. A valid signature with no revocation check yet still gives true; that case
    /// surfaces only as a warning.
    /// </summary>
    public bool IsEffectivelyValid =>
        IsSignatureValid &&
        !IsSignerRevoked &&
        !IsTsaRevoked &&
        !IsUncoveredContentSuspicious;

    // --- Warning flags ---
    // Warnings fire for a valid signature whose chain is not trusted, whose revocation check
    // was not done, or whose uncovered content is suspicious.
    public bool HasChainWarning => IsSignatureValid && !IsCertTrusted && EmbeddedCertificate is not null;

    /// <summary>
    /// False while a check is running, so the "not done" warning disappears during the check. It is
    /// also false when there is no embedded certificate to check.
    /// </summary>
    public bool RevocationNotDone =>
        IsSignatureValid && !HasRevocationResult && !IsCheckingRevocation && EmbeddedCertificate is not null;

    public bool TsaRevocationNotDone =>
        IsSignatureValid && HasTimestamp && TimestampCertificate is not null &&
        !TsaHasRevocationResult && !IsTsaCheckingRevocation;

    /// <summary>
    /// Whenever this is true, IsUncoveredContentSuspicious also makes IsEffectivelyValid false, so
    /// the badge shows red NEVALIDAN rather than the orange warning.
    /// </summary>
    public bool HasDocumentModifiedWarning => IsUncoveredContentSuspicious && IsSignatureValid;

    // Combined: true when there is nothing affirmatively bad but some check was not confirmed.
    public bool HasAnyWarning =>
        IsEffectivelyValid && (HasChainWarning || RevocationNotDone || TsaRevocationNotDone || HasDocumentModifiedWarning);

    // Badge color and text that reflects all four dimensions.
    // Revoked certificate → always red "NEVALIDAN". Unchecked → orange "UPOZORENJE".
    public string EffectiveStatusColor =>
        !IsSignatureValid ? "#E74C3C" :
        !IsEffectivelyValid ? "#E74C3C" :
        HasAnyWarning ? "#E67E22" :
        "#27AE60";

    /// <summary>
    /// Branch order matters: the invalid cases are tested before HasAnyWarning. Example: valid
    /// signature, trusted chain and signer revocation done with a valid result gives VALIDAN; the
    /// same signature while its revocation is still unchecked gives UPOZORENJE.
    /// </summary>
    public string EffectiveStatusText =>
        !IsSignatureValid ? "NEVALIDAN" :
        !IsEffectivelyValid ? "NEVALIDAN" :
        HasAnyWarning ? "UPOZORENJE" :
        "VALIDAN";

    // Source strings for card-background Color transforms; always #FFFBEC warning tint
    // takes precedence over the default odd/even stripe color.
    public string CardBackgroundHex =>
        HasAnyWarning    ? "#FFFBEC" :
        IsEvenSignature  ? "#F2F5FB" :
        "#FFFFFF";

    /// <summary>
    /// Raises every status property that can change when revocation state changes. A new computed
    /// property that depends on the revocation fields has to be added here, or bound views will not
    /// refresh it.
    /// </summary>
    private void NotifyOverallStatus()
    {
        Notify(nameof(IsSignerRevoked));
        Notify(nameof(IsTsaRevoked));
        Notify(nameof(IsEffectivelyValid));
        Notify(nameof(HasChainWarning));
        Notify(nameof(RevocationNotDone));
        Notify(nameof(TsaRevocationNotDone));
        Notify(nameof(HasAnyWarning));
        Notify(nameof(HasDocumentModifiedWarning));
        Notify(nameof(EffectiveStatusColor));
        Notify(nameof(EffectiveStatusText));
        Notify(nameof(CardBackgroundHex));
    }

    // --- Computed svojstva za prikaz ---
    public string SignatureFieldName { get; init; } = "";
    /// <summary>
    /// IsPades and IsDocumentTimestamp compare this value by exact string. The empty default
    /// matches neither, so such a signature is shown as CMS/PKCS#7.
    /// </summary>
    public string SignatureSubFilter { get; init; } = "";
    /// <summary>
    /// Defaults to an empty list, so HasDssCertificates and DssCertItems work when the initializer
    /// does not set it.
    /// </summary>
    public IReadOnlyList<X509Certificate2> DssCertificates { get; init; } = Array.Empty<X509Certificate2>();
    public IReadOnlyList<DssCrlItem> DssCrlItems { get; init; } = Array.Empty<DssCrlItem>();
    public IReadOnlyList<DssOcspItem> DssOcspItems { get; init; } = Array.Empty<DssOcspItem>();

    public bool IsPades => SignatureSubFilter == "ETSI.CAdES.detached";
    public bool IsDocumentTimestamp => SignatureSubFilter == "ETSI.RFC3161";
    /// <summary>
    /// Examples: PAdES subfilter with timestamp and embedded revocation data gives PAdES-B-LT; with
    /// a timestamp only, PAdES-B-T; with neither, PAdES-B-B; the RFC3161 subfilter gives Archive TS
    /// regardless of other flags.
    /// </summary>
    public string SignatureType =>
        IsDocumentTimestamp ? "Archive TS (LTA)" :
        IsPades
            ? (HasTimestamp && HasEmbeddedRevocationData ? "PAdES-B-LT" :
               HasTimestamp ? "PAdES-B-T" :
               "PAdES-B-B")
            : "CMS/PKCS#7";

    /// <summary>
    /// Matches on the exact label strings produced by SignatureType, so renaming a label there
    /// requires changing its case here.
    /// </summary>
    public string SignatureTypeColor => SignatureType switch
    {
        "Archive TS (LTA)" => "#117A65",
        "PAdES-B-LT" => "#1E8449",
        "PAdES-B-T" => "#8E44AD",
        "PAdES-B-B" => "#2471A3",
        _ => "#636E72"
    };

    /// <summary>
    /// These reflect only the cryptographic check, unlike EffectiveStatusColor and
    /// EffectiveStatusText, which also include revocation and coverage.
    /// </summary>
    public string StatusColor => IsSignatureValid ? "#27AE60" : "#E74C3C";
    public string StatusText => IsSignatureValid ? "VALIDAN" : "NEVALIDAN";
    public string CertStatusColor => IsCertExpired ? "#E74C3C" : "#27AE60";
    public string CertStatusText => IsCertExpired ? "Istekao" : "Validan";
    public string CertTrustStatusColor => IsCertTrusted ? "#27AE60" : "#E74C3C";
    public string CertTrustStatusText => IsCertTrusted ? "Pouzdan lanac" : "Nije pouzdan";

    /// <summary>CN potpisnika; ako nije dostupan, cijeli subject DN.</summary>
    public string? SignerSubjectCN => GetCN(SignerSubject) ?? SignerSubject;
    /// <summary>CN izdavatela potpisnog certifikata.</summary>
    public string? SignerIssuerCN => GetCN(SignerIssuer) ?? SignerIssuer;
    /// <summary>
    /// Each CN helper falls back to the full distinguished name, or to null when that is null too.
    /// </summary>
    public string? TimestampSignerCN => GetCN(TimestampSignerSubject) ?? TimestampSignerSubject;
    public string? TimestampCertIssuer => TimestampCertificate?.IssuerName.Name;
    public string? TimestampCertIssuerCN => GetCN(TimestampCertIssuer) ?? TimestampCertIssuer;
    public DateTime? TimestampCertNotBefore => TimestampCertificate?.NotBefore;
    public DateTime? TimestampCertNotAfter => TimestampCertificate?.NotAfter;
    public string? TimestampCertThumbprint => TimestampCertificate?.Thumbprint;
    /// <summary>
    /// Compared with the current local time on every read, not with the signing time. No
    /// notification is raised as time passes.
    /// </summary>
    public bool IsTimestampCertExpired => TimestampCertificate is not null && TimestampCertificate.NotAfter < DateTime.Now;
    public string TimestampCertStatusColor => IsTimestampCertExpired ? "#E74C3C" : "#27AE60";
    public string TimestampCertStatusText => IsTimestampCertExpired ? "Istekao" : "Validan";

    /// <summary>
    /// Requires the embedded-revocation flag and at least one non-zero count; the flag alone is not
    /// enough.
    /// </summary>
    public bool HasDssDetails => HasEmbeddedRevocationData
                              && (DssCrlCount > 0 || DssOcspCount > 0 || DssCertCount > 0);

    public string DssRevocationSummary => $"CRL: {DssCrlCount}   OCSP: {DssOcspCount}   Certifikati: {DssCertCount}";

    /// <summary>
    /// Drives the alternating card stripe in CardBackgroundHex: Index 0, 2, 4 give the tinted
    /// colour, odd indexes white.
    /// </summary>
    public bool IsEvenSignature => Index % 2 == 0;

    public string SignatureAlgorithmShort =>
        SimplifyAlg(SignatureAlgorithm);

    public string DigestAlgorithmShort =>
        SimplifyAlg(DigestAlgorithm);

    /// <summary>
    /// Three known names are mapped, null becomes "Nepoznato", and any other name passes through
    /// unchanged.
    /// </summary>
    private static string SimplifyAlg(string? alg) => alg switch
    {
        "SHA256withRSA"   => "RSA-SHA256",
        "SHA384withRSA"   => "RSA-SHA384",
        "SHA256withECDSA" => "ECDSA-SHA256",
        null              => "Nepoznato",
        _                 => alg
    };

    /// <summary>
    /// The first part starting with "CN=", in any letter case, wins, e.g. "O=Org, CN=Ana" gives
    /// "Ana". Null input or a name without CN gives null, which callers replace with the full name.
    /// </summary>
    private static string? GetCN(string? dn)
    {
        if (dn is null) return null;
        foreach (var part in dn.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }
}

// --- Pomoćni modeli za prikaz DSS ---

public class DssCertItem
{
    public X509Certificate2 Certificate { get; }
    public DssCertItem(X509Certificate2 cert) => Certificate = cert;
    public string DisplayName
    {
        // The false argument asks for the subject's simple name; the full Subject is used when it
        // comes back empty.
        get { var cn = Certificate.GetNameInfo(X509NameType.SimpleName, false); return string.IsNullOrEmpty(cn) ? Certificate.Subject : cn; }
    }
    public string IssuerName
    {
        // The true argument asks for the issuer's simple name; the full Issuer string is used when
        // it comes back empty.
        get { var cn = Certificate.GetNameInfo(X509NameType.SimpleName, true); return string.IsNullOrEmpty(cn) ? Certificate.Issuer : cn; }
    }
}

/// <summary>
/// Dates are held as already formatted strings next to the raw CRL bytes, so no parsing happens
/// here.
/// </summary>
public class DssCrlItem
{
    public string Issuer { get; init; } = "";
    public string ThisUpdate { get; init; } = "";
    public string NextUpdate { get; init; } = "";
    public byte[] RawBytes { get; init; } = Array.Empty<byte>();
    public string DisplayName => Issuer;
    /// <summary>
    /// For example, ThisUpdate "01.02." and NextUpdate "08.02." give "Ažurirano: 01.02.  |
    /// Sljedeće: 08.02.".
    /// </summary>
    public string Details => $"Ažurirano: {ThisUpdate}  |  Sljedeće: {NextUpdate}";
}

public class DssOcspItem
{
    public string Responder { get; init; } = "";
    public string ProducedAt { get; init; } = "";
    public string Status { get; init; } = "";
    public string DisplayName => Responder;
    public string Details => $"Datum: {ProducedAt}  |  Status: {Status}";
}
