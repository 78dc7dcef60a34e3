/*
 * Checks how PdfValidationService reports broken input. The cases are a signed file with one byte
 * altered inside the signed range, an unsigned PDF, and a text file with a .pdf name.
 */
using PdfSigner.Models;
using PdfSigner.Services;
using Xunit;

namespace PdfSigner.Tests;

public class ValidationTests
{
    private static readonly TestPki Pki = TestPki.Instance;
    private readonly PdfValidationService _validation = new();

    [Fact]
    public void ChangedByteInsideSignedRange_MakesSignatureInvalid()
    {
        var signed = Pki.OutputPath();
        new PdfSigningService().Sign(Pki.NewPdf(), signed, Pki.RsaSigner, SignatureLevel.PadesBaselineB);
        var bytes = File.ReadAllBytes(signed);
        var at = bytes.AsSpan().IndexOf("595"u8); // MediaBox width, inside the signed range
        // Turning 595 into 596 keeps the file length and every offset unchanged, so only the
        // digest check can catch the change.
        bytes[at + 2] = (byte)'6';
        File.WriteAllBytes(signed, bytes);

        var result = _validation.Validate(signed);
        var sig = Assert.Single(result.Signatures);
        Assert.False(sig.IsSignatureValid);
        Assert.Equal("Matematička provjera potpisa nije uspjela — PDF je možda izmijenjen.", sig.Error);
        // The aggregate text reports the single failed signature.
        Assert.Equal("POTPIS NEVALIDAN", result.AggregateStatusText);
    }

    [Fact]
    public void UnsignedPdfAndNonPdf_GetTheirMessages()
    {
        Assert.Equal("PDF dokument ne sadrži digitalni potpis.", _validation.Validate(Pki.NewPdf()).Error);

        var text = Path.Combine(Pki.Folder, "tekst.pdf");
        File.WriteAllText(text, "ovo nije PDF");
        var result = _validation.Validate(text);
        Assert.Equal("Odabrana datoteka nije validan PDF dokument.", result.Error);
        // A file that is not a PDF yields no signatures at all.
        Assert.Equal(0, result.SignatureCount);
    }
}
