using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using iText.IO.Image;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Signatures;
using PdfSigner.Models;
using ItextPdfReader = iText.Kernel.Pdf.PdfReader;
using ItextPdfDocument = iText.Kernel.Pdf.PdfDocument;
using ItextPdfSigner = iText.Signatures.PdfSigner;
using BcX509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PdfSigner.Services;

/// <summary>
/// Signs a PDF with PAdES at the chosen level. Every step is an incremental update, so signatures
/// already in the file stay valid. Intermediate files live in the temp folder and the output is
/// written only once every step has succeeded.
/// </summary>
public class PdfSigningService
{
    public void Sign(
        string inputPath,
        string outputPath,
        X509Certificate2 certificate,
        SignatureLevel level,
        TsaProfile? tsaProfile = null,
        VisibleSignatureOptions? visible = null)
    {
        // Razine iznad B-B trebaju vremenski žig, pa bez TSA profila ne počinjemo.
        if (level != SignatureLevel.PadesBaselineB && string.IsNullOrWhiteSpace(tsaProfile?.Url))
            throw new InvalidOperationException("Za odabranu razinu potpisa (B-T, B-LT, B-LTA) potreban je TSA profil s URL-om.");
        if (!certificate.HasPrivateKey)
            throw new InvalidOperationException("Odabrani certifikat nema privatni ključ.");

        var tempFiles = new List<string>();
        string NextTemp()
        {
            var path = Path.Combine(Path.GetTempPath(), $"pdfsigner_{Guid.NewGuid():N}.pdf");
            tempFiles.Add(path);
            return path;
        }

        try
        {
            var tsa = tsaProfile is null || level == SignatureLevel.PadesBaselineB
                ? null
                : new TSAClientBouncyCastle(tsaProfile.Url, tsaProfile.Username, tsaProfile.Password);

            // 1. CAdES potpis (B-B, s TSA tokenom B-T)
            var current = NextTemp();
            var fieldName = SignDetached(inputPath, current, certificate, tsa, visible);

            // 2. DSS s certifikatima i CRL listama (B-LT)
            if (level is SignatureLevel.PadesBaselineLT or SignatureLevel.PadesBaselineLTA)
            {
                var ltPath = NextTemp();
                using (var document = new ItextPdfDocument(new ItextPdfReader(current), new PdfWriter(ltPath),
                           new StampingProperties().UseAppendMode()))
                {
                    var ltv = new LtvVerification(document);
                    ltv.AddVerification(fieldName, null, new CrlClientOnline(),
                        LtvVerification.CertificateOption.WHOLE_CHAIN,
                        LtvVerification.Level.CRL,
                        LtvVerification.CertificateInclusion.YES);
                    ltv.Merge();
                }
                current = ltPath;
            }

            // 3. Document timestamp preko cijelog dokumenta (B-LTA)
            if (level == SignatureLevel.PadesBaselineLTA)
            {
                var ltaPath = NextTemp();
                using (var output = new FileStream(ltaPath, FileMode.Create, FileAccess.Write))
                {
                    var signer = new ItextPdfSigner(new ItextPdfReader(current), output, new StampingProperties().UseAppendMode());
                    signer.Timestamp(tsa!, signer.GetNewSigFieldName());
                }
                current = ltaPath;
            }

            File.Copy(current, outputPath, overwrite: true);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException($"Potpisivanje nije uspjelo: {ex.Message}", ex);
        }
        finally
        {
            foreach (var path in tempFiles)
            {
                try { File.Delete(path); } catch { /* privremena datoteka — ignoriraj */ }
            }
        }
    }

    /// <summary>Adds the CAdES signature and returns the name of its field.</summary>
    private static string SignDetached(string inputPath, string outputPath, X509Certificate2 certificate,
        ITSAClient? tsa, VisibleSignatureOptions? visible)
    {
        using var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write);
        var signer = new ItextPdfSigner(new ItextPdfReader(inputPath), output, new StampingProperties().UseAppendMode());
        var fieldName = signer.GetNewSigFieldName();
        var signDate = DateTime.Now;
        signer.SetFieldName(fieldName);
        signer.SetSignDate(signDate);

        if (visible != null)
        {
            var rect = new Rectangle((float)visible.X, (float)visible.Y, (float)visible.Width, (float)visible.Height);
            var appearance = signer.GetSignatureAppearance()
                .SetPageNumber(visible.Page)
                .SetPageRect(rect);

            if (visible.AppearancePng != null)
            {
                // Gotova slika potpisa ispunjava cijeli okvir.
                new PdfCanvas(appearance.GetLayer2(), signer.GetDocument())
                    .AddImageWithTransformationMatrix(ImageDataFactory.Create(visible.AppearancePng),
                        rect.GetWidth(), 0f, 0f, rect.GetHeight(), 0f, 0f);
            }
            else
            {
                SignatureAppearanceRenderer.DrawCustomSignatureAppearance(
                    appearance, rect, visible.IconPng ?? Array.Empty<byte>(), visible.SignerName,
                    signDate.ToString("dd.MM.yyyy HH:mm:ss"), signer.GetDocument());
            }
        }

        signer.SignDetached(new BouncyCastleDigest(), new X509Certificate2Signature(certificate),
            BuildChain(certificate), null, null, tsa, 0, ItextPdfSigner.CryptoStandard.CADES);
        return fieldName;
    }

    /// <summary>
    /// The signer's chain as far as it builds from the stores; revocation is not checked here.
    /// </summary>
    private static BcX509Certificate[] BuildChain(X509Certificate2 certificate)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.Build(certificate);
        var parser = new Org.BouncyCastle.X509.X509CertificateParser();
        var elements = chain.ChainElements.Select(e => e.Certificate).ToList();
        if (elements.Count == 0) elements.Add(certificate);
        return elements.Select(c => parser.ReadCertificate(c.RawData)).ToArray();
    }

    /// <summary>
    /// Signs with the certificate's private key as the store gives it (RSA or ECDSA), so a key
    /// that cannot be exported still signs.
    /// </summary>
    private sealed class X509Certificate2Signature : IExternalSignature
    {
        private readonly X509Certificate2 _certificate;

        public X509Certificate2Signature(X509Certificate2 certificate) => _certificate = certificate;

        public string GetHashAlgorithm() => "SHA-256";

        public string GetEncryptionAlgorithm() => _certificate.GetRSAPublicKey() != null ? "RSA" : "ECDSA";

        public byte[] Sign(byte[] message)
        {
            using var rsa = _certificate.GetRSAPrivateKey();
            if (rsa != null)
                return rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var ecdsa = _certificate.GetECDsaPrivateKey()
                ?? throw new InvalidOperationException("Privatni ključ certifikata nije RSA ni ECDSA.");
            return ecdsa.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
    }
}
