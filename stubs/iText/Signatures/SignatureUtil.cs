// Stand-in for the iText API: finding the signatures of a PDF and checking them. The CMS work is
// handed to System.Security.Cryptography.Pkcs; certificates are given out as BouncyCastle's.
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using iText.Forms;
using iText.Kernel.Pdf;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using X509CertificateParser = Org.BouncyCastle.X509.X509CertificateParser;

namespace iText.Signatures;

public class PdfSignature : PdfObjectWrapper<PdfDictionary>
{
    internal PdfSignature(PdfDictionary signature) : base(signature) { }

    public PdfString? GetContents() => GetPdfObject().GetAsString(new PdfName("Contents"));
}

public class SignatureUtil
{
    private readonly PdfDocument _document;
    private Dictionary<string, PdfDictionary>? _signatures;

    public SignatureUtil(PdfDocument document) => _document = document;

    /// <summary>
    /// Names of the fields whose value is a signature, ordered by where their signed range ends,
    /// so the oldest revision comes first and the newest last.
    /// </summary>
    public IList<string> GetSignatureNames() =>
        Signatures().OrderBy(s => SignedRangeEnd(s.Value)).Select(s => s.Key).ToList();

    public PdfDictionary GetSignatureDictionary(string name) => Signatures()[name];

    public PdfSignature GetSignature(string name) => new(GetSignatureDictionary(name));

    /// <summary>True when the ByteRange starts at 0 and ends at the end of the file.</summary>
    public bool SignatureCoversWholeDocument(string name)
    {
        var range = ByteRange(GetSignatureDictionary(name));
        return range.Length == 4 && range[0] == 0 && range[2] + range[3] == _document.Reader.Bytes.Length;
    }

    public PdfPKCS7 ReadSignatureData(string name)
    {
        var signature = GetSignatureDictionary(name);
        var contents = signature.GetAsString(new PdfName("Contents"))?.GetValueBytes()
            ?? throw new InvalidOperationException($"Signature {name} has no /Contents.");
        return new PdfPKCS7(contents, signature, SignedBytes(signature));
    }

    /// <summary>The bytes that the ByteRange names, concatenated.</summary>
    internal byte[] SignedBytes(PdfDictionary signature)
    {
        var range = ByteRange(signature);
        var file = _document.Reader.Bytes;
        using var data = new MemoryStream();
        for (var i = 0; i + 1 < range.Length; i += 2)
        {
            if (range[i] < 0 || range[i + 1] < 0 || range[i] + range[i + 1] > file.Length)
                throw new InvalidOperationException("ByteRange lies outside the file.");
            data.Write(file, (int)range[i], (int)range[i + 1]);
        }
        return data.ToArray();
    }

    private Dictionary<string, PdfDictionary> Signatures()
    {
        if (_signatures != null) return _signatures;
        _signatures = new Dictionary<string, PdfDictionary>();
        var fields = PdfAcroForm.GetAcroForm(_document, false)?.GetFormFields();
        foreach (var (name, field) in fields ?? new Dictionary<string, PdfFormField>())
        {
            if (field.GetPdfObject().GetAsDictionary(new PdfName("V")) is { } value &&
                value.Get(new PdfName("Contents")) != null && value.Get(PdfName.ByteRange) != null)
                _signatures[name] = value;
        }
        return _signatures;
    }

    private static long[] ByteRange(PdfDictionary signature)
    {
        var array = signature.GetAsArray(PdfName.ByteRange);
        return Enumerable.Range(0, array?.Size() ?? 0).Select(i => array!.GetAsNumber(i)?.LongValue() ?? -1).ToArray();
    }

    private static long SignedRangeEnd(PdfDictionary signature)
    {
        var range = ByteRange(signature);
        return range.Length >= 4 ? range[2] + range[3] : 0;
    }
}

/// <summary>
/// A signature's CMS container with the bytes it signs. For ETSI.RFC3161 the container is a
/// timestamp token over those bytes.
/// </summary>
public class PdfPKCS7
{
    internal const string TimestampTokenOid = "1.2.840.113549.1.9.16.2.14";

    private readonly byte[] _signedBytes;
    private readonly PdfDictionary _signature;
    private readonly SignedCms _cms = new();
    private readonly Rfc3161TimestampToken? _documentTimestamp;

    internal PdfPKCS7(byte[] contents, PdfDictionary signature, byte[] signedBytes)
    {
        _signature = signature;
        _signedBytes = signedBytes;
        // /Contents is padded with zeros after the DER value; only the value is decoded.
        contents = contents[..DerLength(contents)];
        if (signature.GetAsName(PdfName.SubFilter)?.GetValue() == "ETSI.RFC3161")
        {
            if (!Rfc3161TimestampToken.TryDecode(contents, out _documentTimestamp, out _))
                throw new CryptographicException("The document timestamp is not an RFC 3161 token.");
        }
        _cms.Decode(contents);
        Contents = contents;
    }

    /// <summary>The DER value of the signature container.</summary>
    internal byte[] Contents { get; }

    internal X509Certificate2Collection Certificates => _cms.Certificates;

    private SignerInfo Signer => _cms.SignerInfos[0];

    /// <summary>
    /// The digest of the signed bytes matches the signed message digest (the token's message
    /// imprint for a document timestamp) and the signature verifies with the signer's certificate.
    /// </summary>
    public bool VerifySignatureIntegrityAndAuthenticity()
    {
        if (_documentTimestamp != null)
            return _documentTimestamp.VerifySignatureForData(_signedBytes, out _);
        var detached = new SignedCms(new ContentInfo(_signedBytes), detached: true);
        detached.Decode(Contents);
        try
        {
            detached.SignerInfos[0].CheckSignature(verifySignatureOnly: true);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    public X509Certificate? GetSigningCertificate() =>
        Signer.Certificate is { } certificate ? new X509CertificateParser().ReadCertificate(certificate.RawData) : null;

    /// <summary>The digest and signature algorithm, as "SHA256withRSA" or "SHA256withECDSA".</summary>
    public string GetHashAlgorithm()
    {
        var digest = Signer.DigestAlgorithm.Value switch
        {
            "1.3.14.3.2.26" => "SHA1",
            "2.16.840.1.101.3.4.2.1" => "SHA256",
            "2.16.840.1.101.3.4.2.2" => "SHA384",
            "2.16.840.1.101.3.4.2.3" => "SHA512",
            var other => other
        };
        var signatureOid = Signer.SignatureAlgorithm.Value ?? "";
        var encryption = signatureOid.StartsWith("1.2.840.113549.1.1.") ? "RSA"
            : signatureOid.StartsWith("1.2.840.10045.") ? "ECDSA"
            : signatureOid;
        return $"{digest}with{encryption}";
    }

    /// <summary>
    /// The signingTime attribute, else the signature dictionary's /M; for a document timestamp the
    /// token's time. DateTime.MinValue when there is none.
    /// </summary>
    public DateTime GetSignDate()
    {
        if (_documentTimestamp != null) return _documentTimestamp.TokenInfo.Timestamp.LocalDateTime;
        foreach (var attribute in Signer.SignedAttributes)
        {
            if (attribute.Values.Count > 0 && attribute.Values[0] is Pkcs9SigningTime time)
                return time.SigningTime.ToLocalTime();
        }
        return ParsePdfDate(_signature.GetAsString(new PdfName("M"))?.GetText()) ?? DateTime.MinValue;
    }

    /// <summary>The time of the signature's own RFC 3161 token, else DateTime.MinValue.</summary>
    public DateTime GetTimeStampDate()
    {
        foreach (var attribute in Signer.UnsignedAttributes)
        {
            if (attribute.Oid.Value != TimestampTokenOid) continue;
            foreach (var value in attribute.Values)
            {
                if (Rfc3161TimestampToken.TryDecode(value.RawData, out var token, out _))
                    return token!.TokenInfo.Timestamp.LocalDateTime;
            }
        }
        return DateTime.MinValue;
    }

    public string? GetReason() => _signature.GetAsString(new PdfName("Reason"))?.GetText();

    public string? GetLocation() => _signature.GetAsString(new PdfName("Location"))?.GetText();

    /// <summary>Reads a PDF date such as D:20261214093000+01'00'.</summary>
    internal static DateTime? ParsePdfDate(string? text)
    {
        if (text == null) return null;
        if (text.StartsWith("D:")) text = text[2..];
        var digits = new string(text.TakeWhile(char.IsDigit).ToArray());
        if (digits.Length < 4) return null;
        digits = digits.PadRight(14, '0')[..14];
        if (digits.Substring(4, 4) == "0000") digits = digits[..4] + "0101" + digits[8..];
        if (!DateTime.TryParseExact(digits, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return null;
        var zone = text[Math.Min(text.Length, text.TakeWhile(char.IsDigit).Count())..].Replace("'", "");
        var offset = TimeSpan.Zero;
        if (zone.Length >= 3 && (zone[0] == '+' || zone[0] == '-'))
        {
            offset = new TimeSpan(int.Parse(zone.Substring(1, 2)), zone.Length >= 5 ? int.Parse(zone.Substring(3, 2)) : 0, 0);
            if (zone[0] == '-') offset = -offset;
        }
        else if (zone.Length == 0)
        {
            return local; // no zone: local time
        }
        return new DateTimeOffset(local, offset).LocalDateTime;
    }

    /// <summary>Length of the BER value at the start of the buffer (tag, length and content).</summary>
    private static int DerLength(byte[] der)
    {
        System.Formats.Asn1.AsnDecoder.ReadEncodedValue(der, System.Formats.Asn1.AsnEncodingRules.BER, out _, out _, out var consumed);
        return consumed;
    }
}
