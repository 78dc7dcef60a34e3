/*
 * Builds one PKI, shared by all test classes, on the first use of Instance. It holds an RSA CA,
 * two end-entity signers issued by that CA with a CRL distribution point, a local HTTP listener
 * that serves the CA's CRL at that point, and two timestamp servers. A module initializer runs
 * before any test and points HOME and XDG_DATA_HOME at a temporary folder. Helpers create unsigned
 * PDFs and unique output paths in one temp folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfSigner.Models;
using PdfSigner.Tsa;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace PdfSigner.Tests;

/// <summary>
/// Certificates made for the run: a CA whose CRL is served on 127.0.0.1, an RSA and an ECDSA
/// signer naming that CRL, and the TSA stand-in (one open, one demanding a user and password).
/// </summary>
public sealed class TestPki : IDisposable
{
    /// <summary>
    /// The constructor starts the CRL listener and both TSA servers, so the first test to touch
    /// Instance bears that startup.
    /// </summary>
    public static readonly TestPki Instance = new();

    private readonly HttpListener _crlServer = new();

    public X509Certificate2 RsaSigner { get; }
    public X509Certificate2 EcdsaSigner { get; }
    public TsaServer Tsa { get; }
    public TsaServer TsaWithLogin { get; }
    /// <summary>
    /// Each run gets its own temp folder for the input and output PDFs.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("pdfsigner-tests").FullName;

    [ModuleInitializer]
    internal static void KeepSettingsOutOfUserProfile()
    {
        // LocalApplicationData follows XDG_DATA_HOME on Linux, so TsaProfileService writes here;
        // the CurrentUser certificate store lives under HOME.
        var home = Directory.CreateTempSubdirectory("pdfsigner-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
    }

    private TestPki()
    {
        // The port must be known before any signer is issued, because the CRL URL is written into
        // each signer's certificate.
        var crlUrl = $"http://127.0.0.1:{FreePort()}/ca.crl";
        using var caKey = RSA.Create(2048);
        var caRequest = new CertificateRequest("CN=PdfSigner Test CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // A critical basic constraints extension marks this certificate as a CA. The subject key
        // identifier lets signers point back to it through their authority key identifier.
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // The CA is backdated two days and the signers one, so the signers' start dates fall
        // inside the CA's validity.
        var ca = caRequest.CreateSelfSigned(now.AddDays(-2), now.AddYears(1));

        // Issued certificates are signed with the CA key through this generator, while the issuer
        // name is taken from the CA certificate in Issue.
        var caSigner = X509SignatureGenerator.CreateForRSA(caKey, RSASignaturePadding.Pkcs1);
        using var rsa = RSA.Create(2048);
        // Create returns the issued certificate without a private key, so CopyWithPrivateKey
        // attaches the signer's key for signing.
        RsaSigner = Issue(new CertificateRequest("CN=Ivana Horvat, O=Test", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1), ca, caSigner, crlUrl, 1).CopyWithPrivateKey(rsa);
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        EcdsaSigner = Issue(new CertificateRequest("CN=Marko Kovač, O=Test", ec, HashAlgorithmName.SHA256), ca, caSigner, crlUrl, 2).CopyWithPrivateKey(ec);

        // An empty CRL numbered 1 and valid for a week, signed by the CA, so neither signer is
        // revoked.
        var crl = new CertificateRevocationListBuilder().Build(ca, BigInteger.One, now.AddDays(7), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // HttpListener prefixes must end in a slash, so the file name is cut from the URL.
        _crlServer.Prefixes.Add(crlUrl[..crlUrl.LastIndexOf('/')] + "/");
        _crlServer.Start();
        // Answers every request with the same CRL bytes, whatever the path. The loop ends once the
        // listener is closed and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            while (_crlServer.IsListening)
            {
                try
                {
                    var context = await _crlServer.GetContextAsync();
                    context.Response.ContentType = "application/pkix-crl";
                    context.Response.OutputStream.Write(crl);
                    context.Response.Close();
                }
                catch { break; }
            }
        });

        // Each TSA gets its own certificate and free port; the second requires the user and
        // password that the tests supply.
        Tsa = new TsaServer(FreePort(), TsaServer.CreateCertificate());
        Tsa.Start();
        TsaWithLogin = new TsaServer(FreePort(), TsaServer.CreateCertificate(), "korisnik", "lozinka");
        TsaWithLogin.Start();
    }

    /// <summary>
    /// Adds digital-signature and non-repudiation key usage, the CRL location and a link to the
    /// CA's key, then issues a certificate valid from yesterday for six months. The serial is the
    /// given byte followed by 0x42, so the two signers get distinct serials.
    /// </summary>
    private static X509Certificate2 Issue(CertificateRequest request, X509Certificate2 ca, X509SignatureGenerator caSigner, string crlUrl, byte serial)
    {
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        request.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { crlUrl }));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        var now = DateTimeOffset.UtcNow;
        return request.Create(ca.SubjectName, caSigner, now.AddDays(-1), now.AddMonths(6), new byte[] { serial, 0x42 });
    }

    /// <summary>
    /// Binding to port 0 lets the operating system choose a free port, which is read back and
    /// released for the caller to use.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Returns a new profile for the open TSA on every read, so no test can change another test's
    /// copy.
    /// </summary>
    public TsaProfile TsaProfile => new() { Name = "Lokalni TSA", Url = Tsa.Url };

    /// <summary>A plain PDF with the given number of pages, written by PdfPig.</summary>
    public string NewPdf(int pages = 1)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        // Each page carries its own number as text, in Helvetica at 14 points near the top of an
        // A4 page.
        for (var i = 1; i <= pages; i++)
            builder.AddPage(PageSize.A4).AddText($"Stranica {i}", 14, new UglyToad.PdfPig.Core.PdfPoint(72, 760), font);
        var path = Path.Combine(Folder, $"{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// GUID names keep tests from sharing output files.
    /// </summary>
    public string OutputPath() => Path.Combine(Folder, $"{Guid.NewGuid():N}_potpisan.pdf");

    /// <summary>
    /// Closing the CRL listener also ends its serving loop; both TSA servers are then disposed.
    /// </summary>
    public void Dispose()
    {
        _crlServer.Close();
        Tsa.Dispose();
        TsaWithLogin.Dispose();
    }
}
