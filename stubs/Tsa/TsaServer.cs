// Stand-in for a TSA server: answers RFC 3161 timestamp queries over HTTP on 127.0.0.1.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Org.BouncyCastle.Asn1.Cmp;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Date;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace PdfSigner.Tsa;

/// <summary>
/// Grants every well-formed query with the current time, a rising serial number and the query's
/// imprint and nonce, signed by its TSA certificate (included when the query asks for it). With a
/// user set it demands HTTP basic authentication; a malformed query gets a rejection reply.
/// </summary>
public sealed class TsaServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly TimeStampResponseGenerator _generator;
    private readonly string? _expectedAuthorization;
    private long _serial;

    public TsaServer(int port, X509Certificate2 certificate, string? user = null, string? password = null)
    {
        Certificate = certificate;
        Url = $"http://127.0.0.1:{port}/";
        if (!string.IsNullOrEmpty(user))
            _expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}"));

        var rsa = certificate.GetRSAPrivateKey() ?? throw new ArgumentException("The TSA certificate needs an RSA private key.");
        var key = DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private;
        var bcCertificate = new X509CertificateParser().ReadCertificate(certificate.RawData);
        var tokenGenerator = new TimeStampTokenGenerator(key, bcCertificate, TspAlgorithms.Sha256, "2.5.29.32.0");
        tokenGenerator.SetCertificates(X509StoreFactory.Create("Certificate/Collection",
            new X509CollectionStoreParameters(new List<X509Certificate> { bcCertificate })));
        _generator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
        _listener.Prefixes.Add(Url);
    }

    public X509Certificate2 Certificate { get; }

    public string Url { get; }

    /// <summary>A self-signed RSA certificate with the critical timeStamping extended key usage.</summary>
    public static X509Certificate2 CreateCertificate(string subject = "CN=PdfSigner TSA stand-in")
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
        var now = DateTimeOffset.UtcNow;
        var certificate = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch { break; }
                try { Handle(context); }
                catch { context.Response.Abort(); }
            }
        });
    }

    private void Handle(HttpListenerContext context)
    {
        var response = context.Response;
        if (_expectedAuthorization != null && context.Request.Headers["Authorization"] != _expectedAuthorization)
        {
            response.StatusCode = 401;
            response.AddHeader("WWW-Authenticate", "Basic realm=\"TSA\"");
            response.Close();
            return;
        }
        if (context.Request.HttpMethod != "POST" || context.Request.ContentType != "application/timestamp-query")
        {
            response.StatusCode = 400;
            response.Close();
            return;
        }

        using var body = new MemoryStream();
        context.Request.InputStream.CopyTo(body);
        TimeStampResponse reply;
        try
        {
            var request = new TimeStampRequest(body.ToArray());
            reply = _generator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serial)),
                new DateTimeObject(DateTime.UtcNow));
        }
        catch (Exception ex) when (ex is IOException or TspException or ArgumentException or InvalidCastException)
        {
            reply = _generator.GenerateFailResponse(PkiStatus.Rejection, PkiFailureInfo.BadDataFormat, "malformed request");
        }

        var bytes = reply.GetEncoded();
        response.ContentType = "application/timestamp-reply";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes);
        response.Close();
    }

    public void Dispose() => _listener.Close();
}
