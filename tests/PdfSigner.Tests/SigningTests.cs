using PdfSigner.Models;
using PdfSigner.Services;
using Xunit;

namespace PdfSigner.Tests;

public class SigningTests
{
    private static readonly TestPki Pki = TestPki.Instance;
    private readonly PdfSigningService _signing = new();
    private readonly PdfValidationService _validation = new();

    [Fact]
    public void BaselineB_IsValidPadesSignatureOverWholeDocument()
    {
        var output = Pki.OutputPath();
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
        Assert.InRange(sig.SigningTime!.Value, DateTime.Now.AddMinutes(-5), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void BaselineT_WithEcdsaKeyAndTsaLogin_CarriesSignatureTimestamp()
    {
        var output = Pki.OutputPath();
        var profile = new TsaProfile { Name = "Prijava", Url = Pki.TsaWithLogin.Url, Username = "korisnik", Password = "lozinka" };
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
        _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineLT, Pki.TsaProfile);

        var sig = Assert.Single(_validation.Validate(output).Signatures);
        Assert.True(sig.IsSignatureValid);
        Assert.Equal("PAdES-B-LT", sig.SignatureType);
        Assert.True(sig.HasEmbeddedRevocationData);
        Assert.True(sig.DssCrlCount >= 1);
        Assert.True(sig.DssCertCount >= 1);
        Assert.Equal("PdfSigner Test CA", sig.DssCrlItems[0].Issuer);
        Assert.False(sig.CoversWholeDocument);
        Assert.True(sig.IsEffectivelyValid);
    }

    [Fact]
    public void BaselineLTA_AddsDocumentTimestampOverEverything()
    {
        var output = Pki.OutputPath();
        _signing.Sign(Pki.NewPdf(), output, Pki.RsaSigner, SignatureLevel.PadesBaselineLTA, Pki.TsaProfile);

        var result = _validation.Validate(output);
        Assert.Equal(2, result.SignatureCount);
        Assert.Equal("PAdES-B-LT", result.Signatures[0].SignatureType);
        var archive = result.Signatures[1];
        Assert.Equal("Archive TS (LTA)", archive.SignatureType);
        Assert.True(archive.IsSignatureValid);
        Assert.True(archive.CoversWholeDocument);
        Assert.True(archive.HasTimestamp);
        Assert.NotNull(archive.TimestampTime);
        Assert.Equal(Pki.Tsa.Certificate.Subject, archive.TimestampSignerSubject);
        Assert.True(result.AreAllEffectivelyValid);
    }
}
