/*
 * Reads a PDF with iText and builds a validation report with one entry per signature field.
 * Validate checks the file header, collects the signature names, looks up the catalog's DSS
 * dictionary and, per signature, its VRI entry, then parses the certificates, CRLs and OCSP
 * responses found there and hands them to ValidateSingleSignature. That method gathers the
 * cryptographic result, signer and timestamp certificates, chain trust and widget position,
 * catching each step separately so one failing read leaves only its own fields at their defaults.
 * Every failure comes back as a result with an Error text rather than an exception.
 */
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using iText.Forms;
using iText.Kernel.Pdf;
using iText.Signatures;
using PdfSigner.Models;
using ItextPdfReader = iText.Kernel.Pdf.PdfReader;
using ItextPdfDocument = iText.Kernel.Pdf.PdfDocument;

namespace PdfSigner.Services;

public class PdfValidationService
{
    /// <summary>
    /// Object identifier of the unsigned CMS attribute that carries an RFC 3161 timestamp token;
    /// ExtractTsaCertificate matches attributes against it.
    /// </summary>
    private const string TsaTokenAttrOid = "1.2.840.113549.1.9.16.2.14";
    public PdfValidationResultItem Validate(string filePath)
    {
        try
        {
            // The header check runs before iText opens the file, so a non-PDF gets a specific
            // message instead of the generic load error from the catch below.
            if (!IsPdfFile(filePath))
            {
                return new PdfValidationResultItem
                {
                    IsAllSignaturesValid = false,
                    SignatureCount = 0,
                    Error = "Odabrana datoteka nije validan PDF dokument."
                };
            }

            using var document = new ItextPdfDocument(new ItextPdfReader(filePath));
            var sigUtil = new SignatureUtil(document);
            var names = sigUtil.GetSignatureNames();

            // A PDF with no signature fields is reported as not valid with a count of zero, not as
            // an empty success.
            if (names == null || names.Count == 0)
            {
                return new PdfValidationResultItem
                {
                    IsAllSignaturesValid = false,
                    SignatureCount = 0,
                    Error = "PDF dokument ne sadrži digitalni potpis."
                };
            }

            // Dohvat DSS (Document Security Store) rječnika iz glavnog Kataloga.
            var catalogDict = document.GetCatalog().GetPdfObject();
            // The DSS entry is read directly first; if that does not yield a dictionary,
            // GetAsDictionary is tried as a second lookup.
            var dssDict = (catalogDict.Get(PdfName.DSS, true) as PdfDictionary)
                ?? catalogDict.GetAsDictionary(PdfName.DSS);

            // Only the catalog's current DSS is checked, so a DSS written by any later incremental
            // update already counts here.
            var hasDss = dssDict != null;

            // Provjera postoji li DSS u inkrementalnom ažuriranju nakon nekog od potpisa.
            var hasDssIncrementalUpdate = hasDss ||
                names.Any(n => HasDssIncrementalUpdate(filePath, sigUtil, n));

            // Ekstrakcija VRI rječnika iz glavnog DSS-a
            var vriDict = dssDict?.GetAsDictionary(new PdfName("VRI"));

            var signatures = new List<PdfSignatureValidationDetail>();

            for (var i = 0; i < names.Count; i++)
            {
                // The VRI entry is found by hashing the signature's contents, so signatures
                // without a matching key get null here.
                var vriEntry = GetVriEntryForSignature(vriDict, sigUtil, names[i]);
                // True only when a DSS was found and this signature has its own VRI entry; when
                // vriEntry is null this is false, so the dictionary below is either the VRI entry
                // or null and all three extracted lists come back empty.
                var hasSignatureDss = hasDssIncrementalUpdate && vriEntry != null;

                // 1. Prvo: VRI unos potpisa, inače zajednički DSS rječnik
                var effectiveDssDict = vriEntry ?? (hasSignatureDss ? dssDict : null);

                // 2. Drugo: Ekstrakcija ugrađenih certifikata, CRL listi i OCSP odgovora iz efektivnog Dss rječnika
                var dssCerts = ExtractDssCertificates(effectiveDssDict);
                // Entries that fail to parse are skipped, so these counts can be lower than the
                // sizes of the PDF arrays.
                var dssCrls = ExtractDssCrls(effectiveDssDict);
                var dssOcsps = ExtractDssOcsps(effectiveDssDict);

                // 3. Treće: Validacija individualnog potpisa uz prosljeđivanje efektivnih brojača Dss artefakata
                var detail = ValidateSingleSignature(
                    sigUtil, document, names[i], i + 1, i == names.Count - 1,
                    hasSignatureDss,
                    dssCrls.Count,
                    dssOcsps.Count,
                    dssCerts.Count,
                    dssCerts,
                    dssCrls,
                    dssOcsps);

                // Details keep the order of GetSignatureNames; Index is that position plus one and
                // only the final name is flagged as the last signature.
                signatures.Add(detail);
            }

            // The Count check keeps an empty list from passing, because All is true on an empty
            // sequence.
            var allValid = signatures.Count > 0 && signatures.All(d => d.IsEffectivelyValid);

            return new PdfValidationResultItem
            {
                IsAllSignaturesValid = allValid,
                SignatureCount = signatures.Count,
                Signatures = signatures.AsReadOnly()
            };
        }
        catch (Exception ex)
        {
            // Any exception while opening or walking the document, for example from iText on a
            // damaged file, ends here with the message appended.
            return new PdfValidationResultItem
            {
                IsAllSignaturesValid = false,
                SignatureCount = 0,
                Error = $"Greška pri učitavanju PDF datoteke: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Collects everything known about one signature field. The DSS counts and lists come from the
    /// caller, and the lists are replaced by empty arrays unless hasDss is true. If reading the
    /// PKCS#7 data itself fails, the outer catch returns a reduced detail with only index, name and
    /// the error.
    /// </summary>
    private static PdfSignatureValidationDetail ValidateSingleSignature(
        SignatureUtil sigUtil, ItextPdfDocument doc, string fieldName, int index, bool isLast, bool hasDss,
        int dssCrlCount = 0, int dssOcspCount = 0, int dssCertCount = 0,
        IReadOnlyList<X509Certificate2>? dssCerts = null,
        IReadOnlyList<DssCrlItem>? dssCrls = null,
        IReadOnlyList<DssOcspItem>? dssOcsps = null)
    {
        try
        {
            var pkcs7 = sigUtil.ReadSignatureData(fieldName);

            // Provjera da digitalni potpis pokriva cijeli dokument
            var coversWholeDoc = sigUtil.SignatureCoversWholeDocument(fieldName);

            // Kriptografska provjera integriteta potpisa
            bool cryptoIsValid;
            string? cryptoError = null;
            try
            {
                // An exception from the check is kept as its own message; a plain false result
                // gets the generic integrity message when the detail is built.
                cryptoIsValid = pkcs7.VerifySignatureIntegrityAndAuthenticity();
            }
            catch (Exception ex)
            {
                cryptoIsValid = false;
                cryptoError = $"Greška pri kriptografskoj provjeri: {ex.Message}";
            }

            // Eksplicitno ekstrahiranje PDF potpisnog polja za provjeru formata (SubFilter)
            var pdfSigDict = sigUtil.GetSignatureDictionary(fieldName);
            // A missing SubFilter becomes an empty string, so the comparison below is simply false
            // and the signature is handled as an ordinary one.
            var subFilterRaw = pdfSigDict.GetAsName(PdfName.SubFilter)?.GetValue() ?? "";
            var isDocumentTimestamp = subFilterRaw == "ETSI.RFC3161";

            // Document timestamp (ETSI.RFC3161) nema potpisni certifikat —
            // dohvaća se samo za ostale potpise.
            var cert = isDocumentTimestamp ? null : pkcs7.GetSigningCertificate();

            // Konvertiraj BouncyCastle Org.BouncyCastle.X509.X509Certificate u .NET X509Certificate2 za prikaz identiteta
            X509Certificate2? certNet = null;
            if (cert != null)
            {
                // A certificate that .NET cannot load leaves certNet null, which skips the chain
                // check and leaves all signer fields empty.
                try { certNet = new X509Certificate2(cert.GetEncoded()); } catch { /* ignoriraj konverzijske iznimke */ }
            }

            // Provjera lanca povjerenja certifikata potpisnika
            var isCertTrusted = false;
            string? trustDetails = null;
            if (certNet != null)
            {
                var chainResult = ValidateCertificateChain(certNet);
                isCertTrusted = chainResult.IsTrusted;
                trustDetails = chainResult.Details;
            }

            // Hash algoritam i datum potpisivanja
            string? hashAlg = null;
            try { hashAlg = pkcs7.GetHashAlgorithm(); } catch { }

            DateTime? signDate = null;
            try
            {
                var d = pkcs7.GetSignDate();
                // Dates in or before the year 1900 are treated as missing and leave the value
                // null.
                if (d.Year > 1900) signDate = d;
            }
            catch { }

            // Detekcija timestampa prema prisutnosti TSA tokena.
            var hasTimestamp = false;
            DateTime? timestampTime = null;
            string? tsaSubject = null;
            X509Certificate2? tsaCertNet = null;

            if (isDocumentTimestamp)
            {
                hasTimestamp = true;
                // For a document timestamp the whole signature is the timestamp, so its time is
                // the PKCS#7 signing date rather than an embedded token date.
                tsaCertNet = ExtractDocumentTsaCertificate(sigUtil, fieldName, out tsaSubject);
                try
                {
                    var ts = pkcs7.GetSignDate();
                    if (ts.Year > 1900) timestampTime = ts;
                }
                catch { }
            }
            else
            {
                // Here a timestamp is counted only when a token with a certificate was found in
                // the unsigned attributes; a token that carries no certificate leaves hasTimestamp
                // false.
                tsaCertNet = ExtractTsaCertificate(sigUtil, fieldName, out tsaSubject);
                if (tsaCertNet != null)
                {
                    hasTimestamp = true;
                    try
                    {
                        var ts = pkcs7.GetTimeStampDate();
                        if (ts.Year > 1900) timestampTime = ts;
                    }
                    catch { }
                }
            }

            // Opcionalna razlog i lokacija
            string? reason = null;
            string? location = null;
            try { reason = pkcs7.GetReason(); } catch { }
            try { location = pkcs7.GetLocation(); } catch { }

            // Traženje vizualne pozicije potpisa i broja stranice
            var hasVisibleRect = false;
            var sigPage = 0;
            var sigX = 0.0;
            var sigY = 0.0;
            var sigWidth = 0.0;
            var sigHeight = 0.0;
            try
            {
                var acroForm = PdfAcroForm.GetAcroForm(doc, false);
                var fields = acroForm?.GetFormFields();
                // The widget rectangle is read from the AcroForm field of the same name; without a
                // form or field all position values stay at zero and the rectangle is not visible.
                if (fields != null && fields.TryGetValue(fieldName, out var field))
                {
                    var widgets = field.GetWidgets();
                    if (widgets != null && widgets.Count > 0)
                    {
                        var widget = widgets[0];
                        var rect = widget.GetRectangle();
                        if (rect != null && rect.Size() >= 4)
                        {
                            var x1 = rect.GetAsNumber(0)?.FloatValue() ?? 0f;
                            var y1 = rect.GetAsNumber(1)?.FloatValue() ?? 0f;
                            var x2 = rect.GetAsNumber(2)?.FloatValue() ?? 0f;
                            var y2 = rect.GetAsNumber(3)?.FloatValue() ?? 0f;

                            // PDF rectangles may list corners in any order, so the lower corner
                            // and absolute sizes are taken; [200, 700, 100, 650] gives x 100, y
                            // 650, width 100, height 50.
                            sigX = Math.Min(x1, x2);
                            sigY = Math.Min(y1, y2);
                            sigWidth = Math.Abs(x2 - x1);
                            sigHeight = Math.Abs(y2 - y1);

                            var page = widget.GetPage();
                            if (page != null)
                            {
                                sigPage = doc.GetPageNumber(page);
                            }

                            // Counts as visible only when both sides exceed one point and the
                            // widget resolved to a page, which excludes the zero-size rectangles
                            // of invisible signatures.
                            hasVisibleRect = sigWidth > 1 && sigHeight > 1 && sigPage > 0;
                        }
                    }
                }
            }
            catch { }

            return new PdfSignatureValidationDetail
            {
                Index = index,
                IsLastSignature = isLast,
                IsSignatureValid = cryptoIsValid,
                Error = cryptoError ?? (cryptoIsValid ? null : "Matematička provjera potpisa nije uspjela — PDF je možda izmijenjen."),
                SignatureFieldName = fieldName,
                HasVisibleRect = hasVisibleRect,
                SignaturePage = sigPage,
                SigX = sigX,
                SigY = sigY,
                SigWidth = sigWidth,
                SigHeight = sigHeight,
                CoversWholeDocument = coversWholeDoc,
                HasEmbeddedRevocationData = hasDss,
                DssCrlCount = dssCrlCount,
                DssOcspCount = dssOcspCount,
                DssCertCount = dssCertCount,
                DssCertificates = hasDss && dssCerts != null ? dssCerts : Array.Empty<X509Certificate2>(),
                DssCrlItems = hasDss && dssCrls != null ? dssCrls : Array.Empty<DssCrlItem>(),
                DssOcspItems = hasDss && dssOcsps != null ? dssOcsps : Array.Empty<DssOcspItem>(),
                Reason = string.IsNullOrWhiteSpace(reason) ? null : reason,
                Location = string.IsNullOrWhiteSpace(location) ? null : location,
                SignatureSubFilter = subFilterRaw,
                SignerSubject = certNet?.Subject,
                SignerIssuer = certNet?.IssuerName.Name,
                CertNotBefore = certNet?.NotBefore,
                CertNotAfter = certNet?.NotAfter,
                CertThumbprint = certNet?.Thumbprint,
                IsCertExpired = certNet is not null && certNet.NotAfter < DateTime.Now,
                IsCertTrusted = isCertTrusted,
                CertChainStatusDetails = trustDetails,
                EmbeddedCertificate = certNet,
                SignatureAlgorithm = hashAlg,
                SigningTime = signDate,
                HasTimestamp = hasTimestamp,
                TimestampTime = timestampTime,
                TimestampSignerSubject = tsaSubject,
                TimestampCertificate = tsaCertNet,
            };
        }
        catch (Exception ex)
        {
            // IsLastSignature and every certificate, DSS and position field keep their defaults in
            // this fallback.
            return new PdfSignatureValidationDetail
            {
                Index = index,
                IsSignatureValid = false,
                SignatureFieldName = fieldName,
                CoversWholeDocument = false,
                SignatureSubFilter = "",
                Error = $"Greška pri obradi potpisa #{index} ({fieldName}): {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Decodes the signature's CMS envelope with .NET, finds the first signer whose unsigned
    /// attributes hold a timestamp token, decodes that token as its own SignedCms and returns the
    /// first certificate it carries together with its subject. Any decoding error yields null with
    /// a null subject.
    /// </summary>
    private static X509Certificate2? ExtractTsaCertificate(SignatureUtil sigUtil, string fieldName, out string? subject)
    {
        subject = null;
        try
        {
            var cmsBytes = sigUtil.GetSignature(fieldName).GetContents().GetValueBytes();
            var signedCms = new SignedCms();
            signedCms.Decode(cmsBytes);

            foreach (var signerInfo in signedCms.SignerInfos)
            {
                CryptographicAttributeObject? tokenAttr = null;
                foreach (var attr in signerInfo.UnsignedAttributes)
                {
                    if (attr.Oid.Value == TsaTokenAttrOid)
                    {
                        tokenAttr = attr;
                        break;
                    }
                }
                // Signers without a token are skipped, so a later signer's token can still be
                // used.
                if (tokenAttr == null) continue;

                foreach (var val in tokenAttr.Values)
                {
                    var tokenCms = new SignedCms();
                    tokenCms.Decode(val.RawData);
                    foreach (var cert in tokenCms.Certificates)
                    {
                        subject = cert.Subject;
                        return cert;
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Izvlači certifikat potpisnika document timestampa.
    /// Za document timestampove (ETSI.RFC3161) potpisnik je TSA sam — čita se prvi certifikat iz PKCS#7 ovojnice.
    /// </summary>
    private static X509Certificate2? ExtractDocumentTsaCertificate(SignatureUtil sigUtil, string fieldName, out string? subject)
    {
        subject = null;
        try
        {
            var cmsBytes = sigUtil.GetSignature(fieldName).GetContents().GetValueBytes();
            var signedCms = new SignedCms();
            signedCms.Decode(cmsBytes);

            // Returns the first certificate in the envelope's set; an envelope with no
            // certificates falls through to null.
            foreach (var cert in signedCms.Certificates)
            {
                subject = cert.Subject;
                return cert;
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Builds a chain for the signer certificate against the platform's trust store. Revocation
    /// checking is off, so only chain building, trust anchors and validity periods decide the
    /// result. Validity is judged at the current time, not the signing time, so a certificate that
    /// has expired since signing fails here.
    /// </summary>
    private static (bool IsTrusted, string? Details) ValidateCertificateChain(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
        chain.ChainPolicy.VerificationTime = DateTime.Now;

        try
        {
            if (chain.Build(cert))
            {
                return (true, null);
            }
            // Status texts from all chain elements are trimmed, empties dropped and joined with ";
            // "; if none remain a generic failure text is returned.
            var statusMsgs = string.Join("; ", chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => !string.IsNullOrEmpty(s)));
            return (false, string.IsNullOrEmpty(statusMsgs) ? "Lančana validacija neuspješna." : statusMsgs);
        }
        catch (Exception ex)
        {
            return (false, $"Greška pri provjeri lanca povjerenja: {ex.Message}");
        }
    }

    #region DSS incrementalni update + VRI per-signature scanning

    /// <summary>
    /// Looks for a DSS written after this signature: the signature covers bytes up to ByteRange[2]
    /// + ByteRange[3], and the rest of the file is searched for the bytes "/DSS". For ByteRange [0,
    /// 1000, 9000, 500] in a 12000-byte file, 2500 bytes from offset 9500 are read. Any missing
    /// entry or read error gives false.
    /// </summary>
    private static bool HasDssIncrementalUpdate(string filePath, SignatureUtil sigUtil, string sigName)
    {
        try
        {
            var sig = sigUtil.GetSignature(sigName);
            var sigDict = sig?.GetPdfObject();
            if (sigDict is null) return false;

            var byteRange = sigDict.GetAsArray(PdfName.ByteRange);
            if (byteRange == null || byteRange.Size() < 4) return false;

            var offset2 = byteRange.GetAsNumber(2);
            var length2 = byteRange.GetAsNumber(3);
            if (offset2 == null || length2 == null) return false;

            var sigDictEnd = offset2.LongValue() + length2.LongValue();
            var fileLength = new FileInfo(filePath).Length;
            if (fileLength <= sigDictEnd) return false;

            // The read is capped at 512 KiB (524288 bytes), so a DSS further than that past the
            // signature is not found.
            var toRead = (int)Math.Min(fileLength - sigDictEnd, 512 * 1024);
            var buf = new byte[toRead];
            using var stream = System.IO.File.OpenRead(filePath);
            stream.Seek(sigDictEnd, SeekOrigin.Begin);
            stream.Read(buf, 0, toRead);

            return buf.AsSpan().IndexOf("/DSS"u8) >= 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns this signature's VRI dictionary, whose key is the uppercase hexadecimal SHA-1 of the
    /// signature contents bytes: 20 hash bytes give a 40-character name. Returns null when there is
    /// no VRI dictionary, no such signature, no contents, no matching key or any error.
    /// </summary>
    private static PdfDictionary? GetVriEntryForSignature(PdfDictionary? vriDict, SignatureUtil sigUtil, string fieldName)
    {
        if (vriDict == null) return null;
        try
        {
            var sig = sigUtil.GetSignature(fieldName);
            if (sig == null) return null;

            // PKCS#7 contents → SHA1 → ključ u DSS.VRI rječniku
            var contents = sig.GetContents();
            if (contents == null) return null;
            var hash = System.Convert.ToHexString(
                System.Security.Cryptography.SHA1.HashData(contents.GetValueBytes()))
                .ToUpperInvariant();
            var vriKey = new PdfName(hash);
            return vriDict.GetAsDictionary(vriKey);
        }
        catch { return null; }
    }

    #endregion

    /// <summary>
    /// True only when at least four bytes could be read and they are "%PDF"; a missing, locked or
    /// shorter file returns false. FileShare.ReadWrite lets the check open a file another process
    /// holds open for writing.
    /// </summary>
    public static bool IsPdfFile(string filePath)
    {
        try
        {
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Span<byte> buffer = stackalloc byte[4];
            var read = stream.Read(buffer);
            return read == 4 && buffer[0] == '%' && buffer[1] == 'P' && buffer[2] == 'D' && buffer[3] == 'F';
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the value of the first CN= part of a comma-separated name, trimmed, or null when no
    /// part starts with CN= in any letter case; for "CN=Test CA, O=Org" it returns "Test CA".
    /// </summary>
    private static string? GetCN(string dn)
    {
        foreach (var part in dn.Split(','))
        {
            var trimmed = part.Trim();
            if (trimmed.StartsWith("CN=", StringComparison.OrdinalIgnoreCase))
                return trimmed[3..].Trim();
        }
        return null;
    }

    #region DSS parsing helpers

    private static IReadOnlyList<DssCrlItem> ExtractDssCrls(PdfDictionary? dssDict)
    {
        var list = new List<DssCrlItem>();
        // The plural key is tried first and the singular name only when the plural array is
        // absent; a null dictionary returns an empty list.
        var crlsArr = dssDict?.GetAsArray(PdfName.CRLs) ?? dssDict?.GetAsArray(new PdfName("CRL"));
        if (crlsArr == null) return list;

        var parser = new Org.BouncyCastle.X509.X509CrlParser();
        for (var i = 0; i < crlsArr.Size(); i++)
        {
            try
            {
                var crlStream = crlsArr.GetAsStream(i);
                if (crlStream is null) continue;

                var rawBytes = crlStream.GetBytes();
                var crl = parser.ReadCrl(rawBytes);
                if (crl is null) continue;

                // The issuer falls back to the full distinguished name when it has no CN part.
                var issuer = GetCN(crl.IssuerDN.ToString()) ?? crl.IssuerDN.ToString();
                var thisUpdate = crl.ThisUpdate.ToString("dd.MM.yyyy HH:mm");
                // A CRL with no next update time gets a dash instead of a date.
                var nextUpdate = crl.NextUpdate?.Value.ToString("dd.MM.yyyy HH:mm") ?? "—";

                list.Add(new DssCrlItem { Issuer = issuer, ThisUpdate = thisUpdate, NextUpdate = nextUpdate, RawBytes = rawBytes });
            }
            catch { /* nevažeći CRL — preskoči */ }
        }
        return list;
    }

    /// <summary>
    /// Parses each OCSP stream of the DSS, skipping responses whose overall status is not
    /// successful or that fail to parse. The responder is shown by name when the responder ID
    /// carries one, otherwise by a fixed text; the status describes the first single response only.
    /// </summary>
    private static IReadOnlyList<DssOcspItem> ExtractDssOcsps(PdfDictionary? dssDict)
    {
        var list = new List<DssOcspItem>();
        var ocspsArr = dssDict?.GetAsArray(PdfName.OCSPs) ?? dssDict?.GetAsArray(new PdfName("OCSP"));
        if (ocspsArr == null) return list;

        for (var i = 0; i < ocspsArr.Size(); i++)
        {
            try
            {
                var ocspStream = ocspsArr.GetAsStream(i);
                if (ocspStream is null) continue;

                var rawBytes = ocspStream.GetBytes();
                var resp = new Org.BouncyCastle.Ocsp.OcspResp(rawBytes);
                if (resp.Status != Org.BouncyCastle.Ocsp.OcspRespStatus.Successful) continue;

                // Izvuci BasicOcspResp iz OcspResp
                var basicResp = (Org.BouncyCastle.Ocsp.BasicOcspResp)resp.GetResponseObject();

                // Responder podaci
                var responder = basicResp.ResponderId.ToAsn1Object().Name is { } respX500
                    ? GetCN(respX500.ToString()) ?? respX500.ToString()
                    : "KeyHash responder";
                var producedAt = basicResp.ProducedAt.ToString("dd.MM.yyyy HH:mm");

                // Status prvog SingleResp — null status znači GOOD
                var singleResps = basicResp.Responses;
                var certStatus = singleResps.Length > 0
                    ? singleResps[0].GetCertStatus() is null ? "Validan" : "Opozvan/Nepoznat"
                    : "—";

                list.Add(new DssOcspItem { Responder = responder, ProducedAt = producedAt, Status = certStatus });
            }
            catch { /* nevažeći OCSP — preskoči */ }
        }
        return list;
    }

    /// <summary>
    /// Certificates are loaded from each stream's DER bytes; streams that .NET cannot load are left
    /// out, so the list can be shorter than the array.
    /// </summary>
    private static IReadOnlyList<X509Certificate2> ExtractDssCertificates(PdfDictionary? dssDict)
    {
        var list = new List<X509Certificate2>();
        var certsArr = dssDict?.GetAsArray(PdfName.Certs) ?? dssDict?.GetAsArray(new PdfName("Cert"));
        if (certsArr == null) return list;

        for (var i = 0; i < certsArr.Size(); i++)
        {
            try
            {
                var certStream = certsArr.GetAsStream(i);
                if (certStream is null) continue;
                var rawBytes = certStream.GetBytes();
                list.Add(new X509Certificate2(rawBytes));
            }
            catch { /* nevažeći DER — preskoči */ }
        }
        return list;
    }

    #endregion
}
