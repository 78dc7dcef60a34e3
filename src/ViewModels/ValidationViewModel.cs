/*
 * Lets the user pick a signed PDF, runs PdfValidationService on it and exposes the result for
 * binding. Setting FilePath clears the result and viewer readiness; IsPdfViewerReady is set from
 * outside once the viewer has loaded, and only then does ValidateCommand become executable.
 * LoadAndValidate skips that gate and validates at once. When CheckRevocation is on, each signer
 * and timestamp certificate gets an online chain check on a worker thread, all running in
 * parallel, with results written back onto the signature detail objects. Certificates and CRLs are
 * shown by writing them to temp files and opening them with the system's associated program.
 */
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using Microsoft.Win32;
using PdfSigner.Models;
using PdfSigner.Services;

namespace PdfSigner.ViewModels;

public class ValidationViewModel : BaseViewModel
{
    private readonly PdfValidationService _service = new();

    private string                    _filePath        = "";
    private PdfValidationResultItem?  _result;
    private bool                      _isPdfViewerReady;
    /// <summary>
    /// Revocation checking is on unless the user turns it off before validating.
    /// </summary>
    private bool                      _checkRevocation = true;

    public ValidationViewModel()
    {
        BrowseCommand                = new RelayCommand(Browse);
        ValidateCommand              = new RelayCommand(Validate, CanValidate);
        // Clear stays enabled while there is either a file or a result to discard.
        ClearCommand                 = new RelayCommand(Clear, () => HasFile || Result != null);
        ShowCertificateCommand       = new RelayCommand<PdfSignatureValidationDetail>(ShowCertificate);
        ShowTsaCertificateCommand    = new RelayCommand<PdfSignatureValidationDetail>(ShowTsaCertificate);
        // This handler filters null inline, whereas the other certificate commands check for null
        // inside their methods.
        ShowDssCertificateCommand    = new RelayCommand<X509Certificate2>(cert => { if (cert != null) OpenCertificateFile(cert); });
        ShowDssCrlCommand            = new RelayCommand<DssCrlItem>(OpenCrlFile);
    }

    public string FilePath
    {
        get => _filePath;
        set
        {
            // The resets below run even when Set sees the same path.
            Set(ref _filePath, value);
            // HasFile is computed from the path, so it needs its own change notification.
            OnPropertyChanged(nameof(HasFile));
            IsPdfViewerReady = false;
            Result = null;
        }
    }

    /// <summary>
    /// The disk is checked on every read, so a file deleted after selection turns this false.
    /// </summary>
    public bool HasFile => !string.IsNullOrEmpty(_filePath) && System.IO.File.Exists(_filePath);

    public bool IsPdfViewerReady
    {
        get => _isPdfViewerReady;
        set
        {
            Set(ref _isPdfViewerReady, value);
            // Treba re-evaluirati ValidateCommand čim WebView2 završi
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }

    public PdfValidationResultItem? Result
    {
        get => _result;
        set => Set(ref _result, value);
    }

    public bool CheckRevocation
    {
        get => _checkRevocation;
        set => Set(ref _checkRevocation, value);
    }

    public System.Windows.Input.ICommand BrowseCommand             { get; }
    public System.Windows.Input.ICommand ValidateCommand           { get; }
    public System.Windows.Input.ICommand ClearCommand              { get; }
    public System.Windows.Input.ICommand ShowCertificateCommand    { get; }
    public System.Windows.Input.ICommand ShowTsaCertificateCommand { get; }
    public System.Windows.Input.ICommand ShowDssCertificateCommand { get; }
    public System.Windows.Input.ICommand ShowDssCrlCommand         { get; }

    private void Clear()
    {
        FilePath         = "";
        Result           = null;
        IsPdfViewerReady = false;
        // Forces WPF to re-ask every command at once, so Clear and Validate disable without
        // waiting for the next input event.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    }

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title  = "Odaberi potpisanu PDF datoteku",
            Filter = "PDF datoteke (*.pdf)|*.pdf|Sve datoteke (*.*)|*.*",
        };

        if (dialog.ShowDialog() == true)
        {
            // Isto tempo odabira — ako je FilePath već taj isti, PropertyChanged se ne okida,
            // pa forsiramo cleanup i puni re-load ručno.
            if (dialog.FileName == _filePath)
            {
                Result           = null;
                IsPdfViewerReady = false;
                OnPropertyChanged(nameof(FilePath)); // re-trigger PdfViewer.Source
                return;
            }
            FilePath = dialog.FileName;
        }
    }

    /// <summary>Učitava novi dokument i odmah pokreće validaciju.</summary>
    public void LoadAndValidate(string path)
    {
        // As in Browse: a file signed again under the same name raises no change of its own, so
        // the viewer is told to reload it.
        var samePath = path == _filePath;
        FilePath = path;
        if (samePath) OnPropertyChanged(nameof(FilePath));
        Result   = null;
        // Not CanValidate: setting FilePath has just dropped viewer readiness. The viewer draws the
        // highlights once it reports ready.
        if (HasFile) Validate();
    }

    /// <summary>
    /// A whitespace-only path, a missing file or a viewer still loading each keep validation
    /// disabled.
    /// </summary>
    private bool CanValidate() =>
        !string.IsNullOrWhiteSpace(FilePath) && System.IO.File.Exists(FilePath) && IsPdfViewerReady;

    /// <summary>
    /// Async void so it can serve as a command delegate; validation itself runs synchronously on
    /// the caller's thread, and control returns to the caller at the first await while revocation
    /// checks continue.
    /// </summary>
    private async void Validate()
    {
        Result = null;
        var result = _service.Validate(FilePath);
        Result = result;

        // With checking off or no signatures, the revocation flags on the details are left
        // untouched.
        if (!CheckRevocation || result.Signatures.Count == 0) return;

        // Raise opoziva za sve potpisnike i sve TSA — u paraleli
        var tasks = new List<Task>();
        // Up to two tasks per signature: two signatures that both carry a timestamp give four
        // concurrent checks, while a signature without an embedded certificate gets no signer
        // revocation result.
        foreach (var sig in result.Signatures)
        {
            if (sig.EmbeddedCertificate != null)
                tasks.Add(CheckRevocationForSignature(sig));
            if (sig.TimestampCertificate != null)
                tasks.Add(CheckTsaRevocationForSignature(sig));
        }
        // Each check catches its own exceptions, so one failing chain does not stop the others
        // from writing their results.
        await Task.WhenAll(tasks);
    }

    /// <summary>
    /// The continuation after awaiting Task.Run resumes on the captured context, so when started
    /// from the UI thread the status properties are set there.
    /// </summary>
    private static async Task CheckRevocationForSignature(PdfSignatureValidationDetail sig)
    {
        sig.IsCheckingRevocation = true;
        try
        {
            var cert = sig.EmbeddedCertificate!;
            var (isValid, errorMsg) = await Task.Run(() => DoRevocationCheck(cert));
            sig.IsRevocationValid      = isValid;
            // On failure the joined chain status text is used, falling back to a fixed message
            // when the chain reported none.
            sig.RevocationStatusText   = !isValid
                ? (errorMsg ?? "Provjera opoziva nije uspjela.")
                : "Certifikat nije opozvan — CRL/OCSP provjera uspješna.";
        }
        catch (Exception ex)
        {
            sig.IsRevocationValid    = false;
            sig.RevocationStatusText = $"Greška pri provjeri opoziva: {ex.Message}";
        }
        finally
        {
            sig.IsCheckingRevocation = false;
            // Set on success and on failure alike, so the view can tell a finished check from one
            // never run.
            sig.HasRevocationResult  = true;
        }
    }

    /// <summary>
    /// Mirrors the signer check but for the timestamp authority's certificate, writing only the
    /// Tsa-prefixed properties.
    /// </summary>
    private static async Task CheckTsaRevocationForSignature(PdfSignatureValidationDetail sig)
    {
        sig.IsTsaCheckingRevocation = true;
        try
        {
            var cert = sig.TimestampCertificate!;
            var (isValid, errorMsg) = await Task.Run(() => DoRevocationCheck(cert));
            sig.IsTsaRevocationValid      = isValid;
            sig.TsaRevocationStatusText   = !isValid
                ? (errorMsg ?? "Provjera opoziva TSA certifikata nije uspjela.")
                : "TSA certifikat nije opozvan — CRL/OCSP provjera uspješna.";
        }
        catch (Exception ex)
        {
            sig.IsTsaRevocationValid    = false;
            sig.TsaRevocationStatusText = $"Greška pri provjeri opoziva TSA: {ex.Message}";
        }
        finally
        {
            sig.IsTsaCheckingRevocation = false;
            sig.TsaHasRevocationResult  = true;
        }
    }

    /// <summary>
    /// Builds the certificate's chain with online revocation for every element and at most 15
    /// seconds per URL fetch. The result is whether Build succeeded, which can fail for reasons
    /// other than revocation, plus the status texts joined with "; ", e.g. two entries give "A; B"
    /// and none gives null.
    /// </summary>
    private static (bool IsValid, string? ErrorDetail) DoRevocationCheck(X509Certificate2 cert)
    {
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode        = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag        = X509RevocationFlag.EntireChain;
        chain.ChainPolicy.UrlRetrievalTimeout   = TimeSpan.FromSeconds(15);
        // Validity is judged at the current local time, not at any time taken from the signature.
        chain.ChainPolicy.VerificationTime      = DateTime.Now;

        bool built   = chain.Build(cert);
        var  details = string.Join("; ",
            chain.ChainStatus.Select(s => s.StatusInformation.Trim()).Where(s => !string.IsNullOrEmpty(s)));
        return (built, string.IsNullOrEmpty(details) ? null : details);
    }

    /// <summary>
    /// A null detail or one without an embedded certificate does nothing.
    /// </summary>
    private static void ShowCertificate(PdfSignatureValidationDetail? sig)
    {
        var cert = sig?.EmbeddedCertificate;
        if (cert == null) return;
        OpenCertificateFile(cert);
    }

    private static void ShowTsaCertificate(PdfSignatureValidationDetail? sig)
    {
        var cert = sig?.TimestampCertificate;
        if (cert == null) return;
        OpenCertificateFile(cert);
    }

    private static void OpenCrlFile(DssCrlItem? item)
    {
        // A missing item or an empty byte array opens nothing.
        if (item == null || item.RawBytes.Length == 0) return;
        try
        {
            // The name comes from the issuer's hash in eight hex digits, e.g. a hash of 255 gives
            // crl_000000FF.crl, so items whose issuers hash alike share and overwrite one file.
            var tmp = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"crl_{item.Issuer.GetHashCode():X8}.crl");
            System.IO.File.WriteAllBytes(tmp, item.RawBytes);
            // UseShellExecute makes the OS open the file with whatever program is associated with
            // its extension.
            Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Nije moguće otvoriti CRL listu: {ex.Message}",
                "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private static void OpenCertificateFile(X509Certificate2 cert)
    {
        try
        {
            // The thumbprint makes the name stable, so showing the same certificate again
            // overwrites the same DER-encoded file.
            var tmp = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(),
                $"cert_{cert.Thumbprint}.cer");
            System.IO.File.WriteAllBytes(tmp, cert.Export(X509ContentType.Cert));
            Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Any failure in writing or launching is reported in a dialog instead of propagating
            // into the command.
            MessageBox.Show($"Nije moguće prikazati certifikat: {ex.Message}",
                "Greška", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
