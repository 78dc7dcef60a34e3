/*
 * Signs fresh PDFs at each PAdES level and reads them back with PdfValidationService, so every
 * test checks the signer and the validator together. Timestamped levels call the local TSA
 * servers, and the LT and LTA levels also fetch the test CA's CRL from the local listener. Each
 * test writes to its own output path in the shared temp folder. Further tests cover the appearance
 * stream of a visible signature, a second signature over an already signed file, and failures that
 * must leave no output file.
 */
using PdfSigner.Models;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Filters;
using PdfSigner.Services;
using Xunit;

namespace PdfSigner.Tests;

public class SigningTests
{
    /// <summary>
    /// The shared instance keeps the CA, the signers and the servers alive across all test classes.
    /// </summary>
    private static readonly TestPki Pki = TestPki.Instance;
    private readonly PdfSigningService _signing = new();
    private readonly PdfValidationService _validation = new();

    [Fact]
    public void BaselineB_IsValidPadesSignatureOverWholeDocument()
    {
        var output = Pki.OutputPath();
        // No TSA profile is passed, because B-B needs no timestamp.
        _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineB);

        var result = _validation.Validate(output);
        var sig = Assert.Single(result.Signatures);
        Assert.Null(sig.Error);
        Assert.True(sig.IsSignatureValid);
        Assert.True(sig.CoversWholeDocument);
        Assert.True(sig.IsLastSignature);
        Assert.Equal("PAdES-B-B", sig.SignatureType);
        Assert.Equal("SHA256withRSA", sig.SignatureAlgorithm);
        Assert.Equal(Pki.RsaSigner.Subject, sig.SignerSubject);
        Assert.False(sig.HasTimestamp);
        Assert.False(sig.HasVisibleRect);
        // SigningTime is compared with local time, with a few minutes of slack for slow runs.
        Assert.InRange(sig.SigningTime!.Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void BaselineT_WithEcdsaKeyAndTsaLogin_CarriesSignatureTimestamp()
    {
        var output = Pki.OutputPath();
        var profile = new TsaProfile { Name = "Prijava", Url = Pki.TsaWithLogin.Url, Username = "korisnik", Password = "lozinka" };
        // The profile's login matches the user and password that TsaWithLogin demands. B-T embeds
        // no DSS, so no revocation data is expected.
        _signing.Sign(Pki.NewPdf(), output, Pki.EcdsaSigner, SignatureLevel.PadesBaselineBT, profile);

        var sig = Assert.Single(_validation.Validate(output).Signatures);
        Assert.True(sig.IsSignatureValid);
        Assert.Equal("PAdES-B-T", sig.SignatureType);
        Assert.Equal("SHA256withECDSA", sig.SignatureAlgorithm);
        Assert.True(sig.HasTimestamp);
        Assert.NotNull(sig.TimestampTime);
        Assert.Equal(Pki.TsaWithLogin.Certificate.Subject, sig.TimestampSignerSubject);
        Assert.False(sig.HasEmbeddedRevocationData);
    }

    [Fact]
    public void BaselineLT_EmbedsCertificatesAndCrlInDss()
    {
        var output = Pki.OutputPath();
        // LT also needs a signature timestamp, so the profile for the open TSA is given.
        _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineLT, Pki.TsaProfile);

        var sig = Assert.Single(_validation.Validate(output).Signatures);
        Assert.True(sig.IsSignatureValid);
        Assert.Equal("PAdES-B-LT", sig.SignatureType);
        Assert.True(sig.HasEmbeddedRevocationData);
        Assert.True(sig.DssCrlCount >= 1);
        Assert.True(sig.DssCertCount >= 1);
        // The first CRL in the DSS is the one issued by the test CA and fetched from the
        // distribution point in the signer's certificate.
        Assert.Equal("PdfSigner Test CA", sig.DssCrlItems[0].Issuer);
        // The DSS is appended after the signature, so the signature no longer covers the whole
        // file, yet it stays effectively valid because of that DSS.
        Assert.False(sig.CoversWholeDocument);
        Assert.True(sig.IsEffectivelyValid);
    }

    [Fact]
    public void BaselineLTA_AddsDocumentTimestampOverEverything()
    {
        var output = Pki.OutputPath();
        // LTA yields two signatures: the B-LT signature and a document timestamp appended after
        // it.
        _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineLTA, Pki.TsaProfile);

        var result = _validation.Validate(output);
        Assert.Equal(2, result.SignatureCount);
        Assert.Equal("PAdES-B-LT", result.Signatures[0].SignatureType);
        var archive = result.Signatures[1];
        Assert.Equal("Archive TS (LTA)", archive.SignatureType);
        Assert.True(archive.IsSignatureValid);
        // The document timestamp is last and covers everything, and the first signature is
        // explained by its DSS, so the aggregate finds all signatures effectively valid.
        Assert.True(archive.CoversWholeDocument);
        Assert.True(archive.HasTimestamp);
        Assert.NotNull(archive.TimestampTime);
        Assert.Equal(Pki.Tsa.Certificate.Subject, archive.TimestampSignerSubject);
        Assert.True(result.AreAllEffectivelyValid);
    }

    [Fact]
    public void VisibleSignature_IsPlacedOnChosenPageWithDrawnAppearance()
    {
        var output = Pki.OutputPath();
        var icon = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "signature-icon.png"));
        // Page 2, x 100, y 200, width 180, height 60, the text to draw and the icon bytes; the
        // validator must report the same page and rectangle.
        var options = new VisibleSignatureOptions(2, 100, 200, 180, 60, "Ivana Horvat", icon);
        _signing.Sign(Pki.NewPdf(pages: 2), output, Pki.RsaSigner, SignatureLevel.PadesBaselineB, visible: options);

        var sig = Assert.Single(_validation.Validate(output).Signatures);
        Assert.True(sig.IsSignatureValid);
        Assert.True(sig.HasVisibleRect);
        Assert.Equal((2, 100.0, 200.0, 180.0, 60.0), (sig.SignaturePage, sig.SigX, sig.SigY, sig.SigWidth, sig.SigHeight));

        // Decodes the widget's normal appearance stream with PdfPig and reads it as Latin-1, then
        // looks for the Tj text operators and the Do operator that paints the icon image.
        using var pdf = PdfDocument.Open(output);
        var widget = Assert.Single(pdf.GetPage(2).GetAnnotations());
        var content = System.Text.Encoding.Latin1.GetString(
            widget.NormalAppearance!.StatelessAppearanceStream!.Decode(DefaultFilterProvider.Instance).ToArray());
        Assert.Contains("(Ivana Horvat) Tj", content);
        Assert.Contains("(Elektronski potpis) Tj", content);
        // Date and time are matched by pattern, since their values depend on when the test runs.
        Assert.Matches(@"\(Datum: \d\d\.\d\d\.\d{4}\) Tj", content);
        Assert.Matches(@"\(Vrijeme: \d\d:\d\d:\d\d\) Tj", content);
        Assert.Contains("/Im1 Do", content);
    }

    [Fact]
    public void SigningAnAlreadySignedFile_KeepsTheFirstSignatureValid()
    {
        var first = Pki.OutputPath();
        var second = Pki.OutputPath();
        _signing.Sign(Pki.NewPdf(), first, Pki.RsaSigner, SignatureLevel.PadesBaselineB);
        // The second signing takes the first output as input, so it has to append an update that
        // leaves the first signature's signed bytes untouched.
        _signing.Sign(first, second, Pki.EcdsaSigner, SignatureLevel.PadesBaselineB);

        var result = _validation.Validate(second);
        Assert.Equal(2, result.SignatureCount);
        Assert.All(result.Signatures, s => Assert.True(s.IsSignatureValid));
        // The first signature still verifies but no longer covers the whole file, because the
        // second one was appended after it.
        Assert.False(result.Signatures[0].CoversWholeDocument);
        Assert.False(result.Signatures[0].IsLastSignature);
        Assert.True(result.Signatures[1].IsLastSignature);
        Assert.True(result.Signatures[1].CoversWholeDocument);
        Assert.Equal(Pki.EcdsaSigner.Subject, result.Signatures[1].SignerSubject);
    }

    [Fact]
    public void TimestampedLevel_WithoutProfileOrWithRefusingTsa_FailsAndWritesNothing()
    {
        var output = Pki.OutputPath();
        // A timestamped level without a profile fails, and the message names the missing TSA
        // profile.
        var missing = Assert.Throws<InvalidOperationException>(() =>
            _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineBT));
        Assert.Contains("TSA profil", missing.Message);

        // With the wrong password TsaWithLogin refuses the request, and the wrapped message must
        // carry the HTTP 401 status.
        var wrongPassword = new TsaProfile { Name = "Krivo", Url = Pki.TsaWithLogin.Url, Username = "korisnik", Password = "kriva" };
        var refused = Assert.Throws<InvalidOperationException>(() =>
            _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineLTA, wrongPassword));
        Assert.StartsWith("Potpisivanje nije uspjelo", refused.Message);
        Assert.Contains("401", refused.Message);
        // Neither failure may leave an output file behind.
        Assert.False(File.Exists(output));
    }
}
