/*
 * Checks the display rules of the model classes on objects built in memory, with no PDF or signing
 * service involved. One helper creates a self-signed ECDSA certificate with a chosen expiry.
 * Another creates a signature detail whose defaults are a valid, trusted, last signature that
 * covers the whole document. Each test flips one or two flags and compares the resulting text and
 * colour pairs. Revocation results set later must change both the effective status of a signature
 * and the aggregate status of the result that holds it.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfSigner.Models;
using Xunit;

namespace PdfSigner.Tests;

/// <summary>The status rules that the validation cards and the certificate list show.</summary>
public class ModelRulesTests
{
    /// <summary>
    /// Validity starts one year before notAfter, so passing a notAfter in the past yields a
    /// certificate that has already expired.
    /// </summary>
    private static X509Certificate2 Certificate(string subject, DateTimeOffset notAfter, bool nonRepudiation = false)
    {
        using var key = ECDsa.Create();
        var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256);
        // The key usage extension is critical and is added only on request, so by default the
        // certificate has no key usage at all.
        if (nonRepudiation) request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation, true));
        return request.CreateSelfSigned(notAfter.AddYears(-1), notAfter);
    }

    /// <summary>
    /// Defaults describe a CAdES signature that verifies, is trusted, is the last one and covers
    /// the whole document, with no DSS, no timestamp and no revocation result yet. The embedded
    /// certificate expires a year from now.
    /// </summary>
    private static PdfSignatureValidationDetail Signature(bool valid = true, bool covers = true, bool last = true,
        bool dss = false, string subFilter = "ETSI.CAdES.detached", bool timestamp = false, bool trusted = true) => new()
    {
        Index = 1, IsSignatureValid = valid, CoversWholeDocument = covers, IsLastSignature = last,
        HasEmbeddedRevocationData = dss, SignatureSubFilter = subFilter, HasTimestamp = timestamp,
        IsCertTrusted = trusted, EmbeddedCertificate = Certificate("CN=Potpisnik", DateTimeOffset.Now.AddYears(1)),
    };

    /// <summary>
    /// The sub-filter decides first: ETSI.RFC3161 is the archive timestamp and adbe.pkcs7.detached
    /// stays CMS even with timestamp and DSS. For CAdES, B-LT needs both timestamp and DSS, a
    /// timestamp alone gives B-T, and DSS without a timestamp stays B-B.
    /// </summary>
    [Theory]
    [InlineData("ETSI.RFC3161", false, false, "Archive TS (LTA)", "#117A65")]
    [InlineData("ETSI.CAdES.detached", true, true, "PAdES-B-LT", "#1E8449")]
    [InlineData("ETSI.CAdES.detached", true, false, "PAdES-B-T", "#8E44AD")]
    [InlineData("ETSI.CAdES.detached", false, true, "PAdES-B-B", "#2471A3")]
    [InlineData("adbe.pkcs7.detached", true, true, "CMS/PKCS#7", "#636E72")]
    public void SignatureType_FollowsSubFilterTimestampAndDss(string subFilter, bool timestamp, bool dss, string type, string color)
    {
        var sig = Signature(subFilter: subFilter, timestamp: timestamp, dss: dss);
        Assert.Equal((type, color), (sig.SignatureType, sig.SignatureTypeColor));
    }

    [Fact]
    public void EffectiveStatus_WarnsUntilRevocationIsCheckedAndFailsWhenRevoked()
    {
        // A fresh detail has no revocation result, so even a valid, trusted signature shows the
        // warning status on an orange card.
        var sig = Signature();
        Assert.Equal(("UPOZORENJE", "#E67E22", "#FFFBEC"), (sig.EffectiveStatusText, sig.EffectiveStatusColor, sig.CardBackgroundHex));
        Assert.True(sig.RevocationNotDone);

        // The status turns green only once a revocation result exists and that result says valid.
        sig.IsRevocationValid = true;
        sig.HasRevocationResult = true;
        Assert.Equal(("VALIDAN", "#27AE60"), (sig.EffectiveStatusText, sig.EffectiveStatusColor));
        Assert.False(sig.HasAnyWarning);

        // HasRevocationResult is still true, so a false validity now means revoked. The effective
        // status goes red, while StatusText ignores revocation and still says valid.
        sig.IsRevocationValid = false;
        Assert.True(sig.IsSignerRevoked);
        Assert.Equal(("NEVALIDAN", "#E74C3C"), (sig.EffectiveStatusText, sig.EffectiveStatusColor));
        Assert.Equal(("VALIDAN", "#27AE60"), (sig.StatusText, sig.StatusColor));
    }

    [Fact]
    public void UntrustedChainAndUncoveredLastSignature_AreJudgedApart()
    {
        // Revocation passes here, so the warning comes from the untrusted chain alone.
        var untrusted = Signature(trusted: false);
        untrusted.HasRevocationResult = true;
        untrusted.IsRevocationValid = true;
        Assert.True(untrusted.HasChainWarning);
        Assert.Equal("UPOZORENJE", untrusted.EffectiveStatusText);
        Assert.Equal(("Nije pouzdan", "#E74C3C"), (untrusted.CertTrustStatusText, untrusted.CertTrustStatusColor));

        // Content added after the last signature, with no DSS or document timestamp to explain it.
        Assert.False(Signature(covers: false).IsEffectivelyValid);
        // A DSS added after signing explains the extra bytes, so an uncovered last signature still
        // counts as effectively valid.
        Assert.True(Signature(covers: false, dss: true).IsEffectivelyValid);
        // Coverage is judged only for the last signature, because an earlier one always leaves
        // later revisions uncovered.
        Assert.True(Signature(covers: false, last: false).IsEffectivelyValid);
        Assert.Equal("NEVALIDAN", Signature(valid: false).EffectiveStatusText);
    }

    [Fact]
    public void AggregateStatus_FollowsEachSignatureAndNotifiesOnRevocation()
    {
        // A result with no signatures reports the no-signature text in red.
        Assert.Equal(("NEMA POTPISA", "#E74C3C"), (new PdfValidationResultItem().AggregateStatusText, new PdfValidationResultItem().AggregateStatusColor));

        // Neither signature has a revocation result yet, so both warn and the aggregate shows the
        // warning text.
        var first = Signature(last: false);
        var second = Signature();
        var result = new PdfValidationResultItem { SignatureCount = 2, Signatures = new[] { first, second } };
        Assert.Equal(("POTPISI S UPOZORENJIMA", "#E67E22"), (result.AggregateStatusText, result.AggregateStatusColor));

        // Only the child signatures are changed below, so any names recorded here show that the
        // result relays its signatures' changes as its own aggregate properties.
        var changed = new List<string?>();
        result.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        foreach (var sig in new[] { first, second })
        {
            sig.IsRevocationValid = true;
            sig.HasRevocationResult = true;
        }
        Assert.Contains(nameof(PdfValidationResultItem.AggregateStatusText), changed);
        Assert.Equal(("SVI POTPISI VALJANI", "#27AE60"), (result.AggregateStatusText, result.AggregateStatusColor));

        // One revoked signature is enough to turn the aggregate red.
        second.IsRevocationValid = false;
        Assert.Equal(("JEDAN ILI VIŠE POTPISA NEVALIDNO", "#E74C3C"), (result.AggregateStatusText, result.AggregateStatusColor));
    }

    /// <summary>
    /// SHA256withECDSA and SHA384withRSA are rewritten as key algorithm, then hash. SHA512withRSA
    /// is returned as given, and a null algorithm gives "Nepoznato".
    /// </summary>
    [Theory]
    [InlineData("SHA256withECDSA", "ECDSA-SHA256")]
    [InlineData("SHA384withRSA", "RSA-SHA384")]
    [InlineData("SHA512withRSA", "SHA512withRSA")]
    [InlineData(null, "Nepoznato")]
    public void SignatureAlgorithm_IsShortenedForDisplay(string? algorithm, string expected) =>
        Assert.Equal(expected, new PdfSignatureValidationDetail { SignatureAlgorithm = algorithm }.SignatureAlgorithmShort);

    [Fact]
    public void CertificateItem_StatusFollowsExpiryAndNamesFallBackToSubject()
    {
        // Expiry is measured from now: one day past counts as expired, ten days ahead as soon, and
        // ninety days ahead as valid.
        var now = DateTimeOffset.Now;
        var expired = new CertificateItem(Certificate("CN=Stari, O=Firma", now.AddDays(-1)), StoreLocation.CurrentUser);
        var soon = new CertificateItem(Certificate("O=Bez imena", now.AddDays(10), nonRepudiation: true), StoreLocation.LocalMachine);
        var valid = new CertificateItem(Certificate("O=Firma, CN=Novi", now.AddDays(90)), StoreLocation.CurrentUser);

        Assert.Equal(("Istekao", "#E74C3C"), (expired.StatusText, expired.StatusColor));
        Assert.Equal(("Uskoro", "#E67E22"), (soon.StatusText, soon.StatusColor));
        Assert.Equal(("Validan", "#27AE60"), (valid.StatusText, valid.StatusColor));
        // DisplayName takes the CN wherever it sits in the subject, and falls back to the whole
        // subject when there is no CN.
        Assert.Equal(("Stari", "Novi", "O=Bez imena"), (expired.DisplayName, valid.DisplayName, soon.DisplayName));
        Assert.Equal(("Da", "Ne"), (soon.NonRepudiationLabel, valid.NonRepudiationLabel));
        // The key algorithm is read from the certificate, and the store label comes from the
        // location passed to the constructor.
        Assert.Equal(("ECDSA", "LocalMachine"), (soon.KeyAlgorithm, soon.StoreLocationLabel));
    }
}
