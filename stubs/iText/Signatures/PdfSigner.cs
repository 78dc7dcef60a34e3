// Stand-in for the iText API: signing a PDF in an incremental update. The signature dictionary is
// written with placeholders, the ByteRange is filled in, and the container is built over the bytes
// it names: a CAdES/CMS SignedData (BouncyCastle's ASN.1 classes) or an RFC 3161 token.
using System.Text;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Xobject;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;
using Attribute = Org.BouncyCastle.Asn1.Cms.Attribute;
using IssuerAndSerialNumber = Org.BouncyCastle.Asn1.Cms.IssuerAndSerialNumber;
using ContentInfo = Org.BouncyCastle.Asn1.Cms.ContentInfo;
using SignedData = Org.BouncyCastle.Asn1.Cms.SignedData;
using SignerInfo = Org.BouncyCastle.Asn1.Cms.SignerInfo;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace iText.Signatures;

/// <summary>Signs the DER of the signed attributes with a key the caller holds.</summary>
public interface IExternalSignature
{
    /// <summary>A digest name such as "SHA-256".</summary>
    string GetHashAlgorithm();

    /// <summary>"RSA" or "ECDSA".</summary>
    string GetEncryptionAlgorithm();

    byte[] Sign(byte[] message);
}

public interface IExternalDigest
{
    IDigest GetMessageDigest(string hashAlgorithm);
}

public class BouncyCastleDigest : IExternalDigest
{
    public IDigest GetMessageDigest(string hashAlgorithm) => DigestUtilities.GetDigest(hashAlgorithm);
}

public class PdfSignatureAppearance
{
    internal int PageNumber { get; private set; } = 1;
    internal Rectangle? PageRect { get; private set; }
    private PdfFormXObject? _layer2;

    public PdfSignatureAppearance SetPageNumber(int pageNumber)
    {
        PageNumber = pageNumber;
        return this;
    }

    public PdfSignatureAppearance SetPageRect(Rectangle pageRect)
    {
        PageRect = pageRect;
        return this;
    }

    /// <summary>The form XObject that becomes the widget's normal appearance; sized by the page rectangle.</summary>
    public PdfFormXObject GetLayer2() =>
        _layer2 ??= new PdfFormXObject(PageRect?.GetWidth() ?? 0, PageRect?.GetHeight() ?? 0);

    internal PdfFormXObject? Layer2 => _layer2;
}

public class PdfSigner
{
    public enum CryptoStandard
    {
        CADES
    }

    private const string ByteRangePlaceholder = "[0 0000000000 0000000000 0000000000]";

    private readonly PdfReader _reader;
    private readonly Stream _output;
    private readonly PdfDocument _document;
    private readonly PdfSignatureAppearance _appearance = new();
    private string? _fieldName;
    private DateTime _signDate = DateTime.Now;

    public PdfSigner(PdfReader reader, Stream outputStream, StampingProperties properties)
    {
        _reader = reader;
        _output = outputStream;
        _document = new PdfDocument(reader, null, properties);
    }

    public PdfDocument GetDocument() => _document;

    public PdfSignatureAppearance GetSignatureAppearance() => _appearance;

    public void SetFieldName(string fieldName) => _fieldName = fieldName;

    public void SetSignDate(DateTime signDate) => _signDate = signDate;

    /// <summary>"Signature" followed by the lowest number that no field of the document uses.</summary>
    public string GetNewSigFieldName()
    {
        var names = iText.Forms.PdfAcroForm.GetAcroForm(_document, false)?.GetFormFields().Keys.ToHashSet() ?? new HashSet<string>();
        var n = 1;
        while (names.Contains("Signature" + n)) n++;
        return "Signature" + n;
    }

    /// <summary>
    /// Signs with signed attributes contentType, messageDigest and signingCertificateV2 (CAdES), the
    /// chain in the certificate set, and, with a TSA client, a timestamp token over the signature
    /// value as unsigned attribute. OCSP and embedded CRLs are not written into the container.
    /// </summary>
    public void SignDetached(IExternalDigest externalDigest, IExternalSignature externalSignature, X509Certificate[] chain,
        ICollection<ICrlClient>? crlList, IOcspClient? ocspClient, ITSAClient? tsaClient, int estimatedSize, CryptoStandard sigtype)
    {
        // With estimatedSize 0 this stub reserves 8192 bytes plus the TSA estimate and 96, and it
        // never reads crlList, ocspClient or sigtype. iText starts from the same 8192 and TSA
        // allowance, but it also adds room for each CRL it fetches and for an OCSP response.
        if (estimatedSize == 0) estimatedSize = 8192 + (tsaClient != null ? tsaClient.GetTokenSizeEstimate() + 96 : 0);
        var dictionary = new PdfDictionary()
            .Put("Type", new PdfName("Sig"))
            .Put("Filter", new PdfName("Adobe.PPKLite"))
            .Put("SubFilter", new PdfName("ETSI.CAdES.detached"))
            .Put("M", new PdfString(PdfDate(_signDate)));
        Close(dictionary, estimatedSize, data =>
        {
            var digestName = externalSignature.GetHashAlgorithm();
            var digestOid = DigestUtilities.GetObjectIdentifier(digestName);
            var digestAlgorithm = new AlgorithmIdentifier(digestOid, DerNull.Instance);
            var signer = chain[0];
            var attributes = new DerSet(
                new Attribute(CmsAttributes.ContentType, new DerSet(PkcsObjectIdentifiers.Data)),
                new Attribute(CmsAttributes.MessageDigest, new DerSet(new DerOctetString(Digest(externalDigest.GetMessageDigest(digestName), data)))),
                new Attribute(PkcsObjectIdentifiers.IdAASigningCertificateV2, new DerSet(new SigningCertificateV2(new[]
                {
                    new EssCertIDv2(new AlgorithmIdentifier(NistObjectIdentifiers.IdSha256), DigestUtilities.CalculateDigest("SHA-256", signer.GetEncoded()),
                        new IssuerSerial(new GeneralNames(new GeneralName(signer.IssuerDN)), new DerInteger(signer.SerialNumber)))
                }))));
            var signature = externalSignature.Sign(attributes.GetEncoded(Asn1Encodable.Der));
            var signatureAlgorithm = externalSignature.GetEncryptionAlgorithm() == "RSA"
                ? new AlgorithmIdentifier(PkcsObjectIdentifiers.RsaEncryption, DerNull.Instance)
                : new AlgorithmIdentifier(digestOid.Id switch
                {
                    "2.16.840.1.101.3.4.2.2" => X9ObjectIdentifiers.ECDsaWithSha384,
                    "2.16.840.1.101.3.4.2.3" => X9ObjectIdentifiers.ECDsaWithSha512,
                    _ => X9ObjectIdentifiers.ECDsaWithSha256
                });
            Asn1Set? unsigned = null;
            if (tsaClient != null)
            {
                var token = tsaClient.GetTimeStampToken(Digest(tsaClient.GetMessageDigest(), signature));
                unsigned = new DerSet(new Attribute(PkcsObjectIdentifiers.IdAASignatureTimeStampToken,
                    new DerSet(Asn1Object.FromByteArray(token))));
            }
            var signerInfo = new SignerInfo(
                new SignerIdentifier(new IssuerAndSerialNumber(signer.IssuerDN, signer.SerialNumber)),
                digestAlgorithm, attributes, signatureAlgorithm, new DerOctetString(signature), unsigned);
            var signedData = new SignedData(new DerSet(digestAlgorithm), new ContentInfo(PkcsObjectIdentifiers.Data, null),
                new DerSet(chain.Select(c => (Asn1Encodable)Asn1Object.FromByteArray(c.GetEncoded())).ToArray()),
                null, new DerSet(signerInfo));
            return new ContentInfo(PkcsObjectIdentifiers.SignedData, signedData).GetEncoded(Asn1Encodable.Der);
        });
    }

    /// <summary>Adds a document timestamp: an RFC 3161 token over the digest of the signed range.</summary>
    public void Timestamp(ITSAClient tsa, string signatureName)
    {
        _fieldName = signatureName;
        var dictionary = new PdfDictionary()
            .Put("Type", new PdfName("DocTimeStamp"))
            .Put("Filter", new PdfName("Adobe.PPKLite"))
            .Put("SubFilter", new PdfName("ETSI.RFC3161"));
        Close(dictionary, tsa.GetTokenSizeEstimate(), data => tsa.GetTimeStampToken(Digest(tsa.GetMessageDigest(), data)));
    }

    private static byte[] Digest(IDigest digest, byte[] data)
    {
        digest.BlockUpdate(data, 0, data.Length);
        var result = new byte[digest.GetDigestSize()];
        digest.DoFinal(result, 0);
        return result;
    }

    private static string PdfDate(DateTime time)
    {
        var offset = TimeZoneInfo.Local.GetUtcOffset(time);
        return $"D:{time:yyyyMMddHHmmss}{(offset < TimeSpan.Zero ? "-" : "+")}{Math.Abs(offset.Hours):D2}'{Math.Abs(offset.Minutes):D2}'";
    }

    /// <summary>
    /// Adds the signature field (merged with its widget) to the form and the page, writes the
    /// incremental update, fills in the ByteRange, and puts the container built over the signed
    /// bytes into /Contents.
    /// </summary>
    private void Close(PdfDictionary signature, int contentsSize, Func<byte[], byte[]> buildContainer)
    {
        // This stub keeps no record that signing has already happened, so a second SignDetached or
        // Timestamp call on the same PdfSigner is not refused. iText throws when a PdfSigner that
        // has already signed is used again.
        var fieldName = _fieldName ?? GetNewSigFieldName();
        // In this stub, any existing field with this name makes signing throw, even an empty
        // signature field. iText signs an unsigned signature field of that name and refuses only a
        // field that already holds a signature.
        if (iText.Forms.PdfAcroForm.GetAcroForm(_document, false)?.GetFormFields().ContainsKey(fieldName) == true)
            throw new ArgumentException($"The document already has a field named {fieldName}.");

        signature.Put("ByteRange", new PdfLiteral(ByteRangePlaceholder))
            .Put("Contents", new PdfString(new byte[contentsSize], hex: true))
            .MakeIndirect<PdfDictionary>(_document);

        var page = _document.GetPage(_appearance.PageNumber).GetPdfObject();
        var rect = _appearance.PageRect ?? new Rectangle(0, 0, 0, 0);
        var widget = new PdfDictionary()
            .Put("Type", new PdfName("Annot")).Put("Subtype", new PdfName("Widget"))
            .Put("FT", new PdfName("Sig")).Put("T", new PdfString(fieldName)).Put("V", signature)
            .Put("F", new PdfNumber(132)).Put("P", page)
            .Put("Rect", new PdfArray(new PdfObject[]
            {
                new PdfNumber(rect.GetX()), new PdfNumber(rect.GetY()),
                new PdfNumber(rect.GetX() + rect.GetWidth()), new PdfNumber(rect.GetY() + rect.GetHeight())
            }));
        if (_appearance.Layer2 != null)
            widget.Put("AP", new PdfDictionary().Put("N", _appearance.Layer2.Complete(_document)));
        widget.MakeIndirect<PdfDictionary>(_document);

        AddToArray(page, "Annots", widget);
        var catalog = _document.GetCatalog().GetPdfObject();
        var form = catalog.GetAsDictionary(new PdfName("AcroForm"));
        if (form == null)
        {
            catalog.Put("AcroForm", form = new PdfDictionary().MakeIndirect<PdfDictionary>(_document));
            catalog.SetModified();
        }
        AddToArray(form, "Fields", widget, catalog);
        form.Put("SigFlags", new PdfNumber(3));
        (form.Reference != null ? form : catalog).SetModified();

        var bytes = _document.WriteIncrementalUpdate().ToArray();
        var byteRangeAt = IndexOf(bytes, "/ByteRange " + ByteRangePlaceholder, _reader.Bytes.Length) + "/ByteRange ".Length;
        var contentsStart = IndexOf(bytes, "/Contents <", byteRangeAt) + "/Contents ".Length;
        var contentsEnd = contentsStart + contentsSize * 2 + 2;
        var range = $"[0 {contentsStart} {contentsEnd} {bytes.Length - contentsEnd}]".PadRight(ByteRangePlaceholder.Length);
        Encoding.ASCII.GetBytes(range).CopyTo(bytes, byteRangeAt);

        var container = buildContainer(bytes[..contentsStart].Concat(bytes[contentsEnd..]).ToArray());
        if (container.Length > contentsSize)
            throw new IOException($"Not enough space for the signature: {container.Length} bytes, {contentsSize} reserved.");
        Encoding.ASCII.GetBytes(Convert.ToHexString(container)).CopyTo(bytes, contentsStart + 1);
        _output.Write(bytes);
        _output.Flush();
    }

    /// <summary>Appends to an array entry, marking whichever indirect object holds the change.</summary>
    private void AddToArray(PdfDictionary owner, string key, PdfObject item, PdfDictionary? ownersOwner = null)
    {
        var array = owner.GetAsArray(new PdfName(key));
        if (array == null) owner.Put(key, array = new PdfArray());
        array.Add(item);
        (array.Reference != null ? array : owner.Reference != null ? (PdfObject)owner : ownersOwner ?? owner).SetModified();
    }

    private static int IndexOf(byte[] bytes, string text, int from)
    {
        var index = bytes.AsSpan(Math.Max(0, from)).IndexOf(Encoding.ASCII.GetBytes(text));
        if (index < 0) throw new InvalidOperationException($"'{text}' not found in the written update.");
        return index + Math.Max(0, from);
    }
}
