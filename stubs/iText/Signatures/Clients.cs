// Stand-in for the iText API: the TSA client (RFC 3161 over HTTP with BouncyCastle's Tsp classes),
// the online CRL client, and the LTV step that adds a Document Security Store (DSS) to a PDF.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using iText.Kernel.Pdf;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace iText.Signatures;

public interface ITSAClient
{
    int GetTokenSizeEstimate();

    IDigest GetMessageDigest();

    /// <summary>The DER of a timestamp token whose message imprint is the given digest.</summary>
    byte[] GetTimeStampToken(byte[] imprint);
}

public interface ICrlClient
{
    ICollection<byte[]> GetEncoded(X509Certificate checkCert, string? url);
}

/// <summary>OCSP is not offered by this stand-in; the type is here for the signatures that take one.</summary>
public interface IOcspClient
{
}

public class TSAClientBouncyCastle : ITSAClient
{
    private readonly string _url;
    private readonly string? _username;
    private readonly string? _password;

    public TSAClientBouncyCastle(string url, string? username, string? password)
    {
        _url = url;
        _username = username;
        _password = password;
    }

    public int GetTokenSizeEstimate() => 4096;

    public IDigest GetMessageDigest() => DigestUtilities.GetDigest("SHA-256");

    /// <summary>
    /// POSTs an application/timestamp-query (with basic authentication when a user is set) and
    /// returns the token of a granted reply; anything else throws.
    /// </summary>
    public byte[] GetTimeStampToken(byte[] imprint)
    {
        var generator = new TimeStampRequestGenerator();
        generator.SetCertReq(true);
        var request = generator.Generate(TspAlgorithms.Sha256, imprint, BigInteger.ValueOf(RandomNumberGenerator.GetInt32(int.MaxValue)));

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        var content = new ByteArrayContent(request.GetEncoded());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
        using var message = new HttpRequestMessage(HttpMethod.Post, _url) { Content = content };
        if (!string.IsNullOrEmpty(_username))
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes($"{_username}:{_password}")));
        using var reply = http.Send(message);
        if (!reply.IsSuccessStatusCode)
            throw new IOException($"TSA {_url} answered HTTP {(int)reply.StatusCode} {reply.ReasonPhrase}.");

        var response = new TimeStampResponse(reply.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult());
        if (response.Status > 1 || response.TimeStampToken == null)
            throw new IOException($"TSA {_url} refused the request: {response.GetStatusString() ?? "status " + response.Status}.");
        response.Validate(request);
        return response.TimeStampToken.GetEncoded();
    }
}

/// <summary>Fetches CRLs over HTTP from the given URL or from the certificate's CRL distribution points.</summary>
public class CrlClientOnline : ICrlClient
{
    public ICollection<byte[]> GetEncoded(X509Certificate checkCert, string? url)
    {
        var urls = url != null ? new List<string> { url } : DistributionPoints(checkCert);
        var crls = new List<byte[]>();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        foreach (var u in urls)
        {
            try { crls.Add(http.GetByteArrayAsync(u).GetAwaiter().GetResult()); }
            catch (HttpRequestException) { /* an unreachable distribution point is skipped */ }
            catch (TaskCanceledException) { }
        }
        return crls;
    }

    private static List<string> DistributionPoints(X509Certificate certificate)
    {
        var urls = new List<string>();
        var extension = certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
        if (extension == null) return urls;
        var points = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(extension.GetOctets()));
        foreach (var point in points.GetDistributionPoints())
        {
            if (point.DistributionPointName?.PointType != DistributionPointName.FullName) continue;
            foreach (var name in GeneralNames.GetInstance(point.DistributionPointName.Name).GetNames())
            {
                if (name.TagNo == GeneralName.UniformResourceIdentifier)
                    urls.Add(DerIA5String.GetInstance(name.Name).GetString());
            }
        }
        return urls;
    }
}

/// <summary>
/// Collects certificates and CRLs per signature and merges them into the catalog's DSS, with a
/// VRI entry keyed by the uppercase hex SHA-1 of the signature's /Contents bytes.
/// </summary>
public class LtvVerification
{
    public enum CertificateOption
    {
        WHOLE_CHAIN
    }

    public enum Level
    {
        CRL
    }

    public enum CertificateInclusion
    {
        YES
    }

    private readonly PdfDocument _document;
    private readonly Dictionary<string, (List<byte[]> Certs, List<byte[]> Crls)> _validation = new();

    public LtvVerification(PdfDocument document) => _document = document;

    /// <summary>
    /// Every certificate of the signature's container with the CRLs the client finds for it.
    /// True when anything was found.
    /// </summary>
    public bool AddVerification(string signatureName, IOcspClient? ocsp, ICrlClient? crl,
        CertificateOption certOption, Level level, CertificateInclusion certInclude)
    {
        var util = new SignatureUtil(_document);
        var pkcs7 = util.ReadSignatureData(signatureName);
        var key = Convert.ToHexString(SHA1.HashData(util.GetSignature(signatureName).GetContents()!.GetValueBytes()));
        var parser = new X509CertificateParser();
        var certs = new List<byte[]>();
        var crls = new List<byte[]>();
        foreach (var certificate in pkcs7.Certificates)
        {
            if (crl != null) crls.AddRange(crl.GetEncoded(parser.ReadCertificate(certificate.RawData), null));
            certs.Add(certificate.RawData);
        }
        _validation[key] = (certs, crls);
        return certs.Count + crls.Count > 0;
    }

    /// <summary>Writes the collected data into the DSS, which is created when the catalog has none.</summary>
    public void Merge()
    {
        var catalog = _document.GetCatalog().GetPdfObject();
        var dss = catalog.GetAsDictionary(PdfName.DSS);
        if (dss == null)
        {
            catalog.Put("DSS", dss = new PdfDictionary().MakeIndirect<PdfDictionary>(_document));
            catalog.SetModified();
        }
        var vri = dss.GetAsDictionary(new PdfName("VRI"));
        if (vri == null) dss.Put("VRI", vri = new PdfDictionary());
        foreach (var (key, (certs, crls)) in _validation)
        {
            var entry = new PdfDictionary();
            if (certs.Count > 0) entry.Put("Cert", Streams(dss, "Certs", certs));
            if (crls.Count > 0) entry.Put("CRL", Streams(dss, "CRLs", crls));
            vri.Put(key, entry);
        }
        (dss.Reference != null ? dss : catalog).SetModified();
        vri.SetModified();
    }

    /// <summary>Stream objects for the data, added to the DSS array of that kind unless already there.</summary>
    private PdfArray Streams(PdfDictionary dss, string arrayName, List<byte[]> items)
    {
        var shared = dss.GetAsArray(new PdfName(arrayName));
        if (shared == null) dss.Put(arrayName, shared = new PdfArray());
        shared.SetModified();
        var result = new PdfArray();
        foreach (var item in items)
        {
            var existing = shared.Items.Select(PdfArray.Direct).OfType<PdfStream>()
                .FirstOrDefault(s => s.GetBytes().AsSpan().SequenceEqual(item));
            if (existing == null)
            {
                existing = new PdfStream(Array.Empty<byte>());
                existing.SetData(item);
                shared.Add(existing.MakeIndirect<PdfStream>(_document));
            }
            result.Add(existing);
        }
        return result;
    }
}
