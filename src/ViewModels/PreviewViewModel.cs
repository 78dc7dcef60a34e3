/*
 * Keeps the path of a PDF chosen for preview and a signature rectangle the user picks on it: a
 * page, X, Y, width and height, which count as a position only when all five are set. Browse
 * assigns FilePath, whose setter re-checks HasFile and drops any earlier position.
 * SetSignaturePosition receives a picked rectangle from outside and ends placing mode. Each
 * coordinate setter re-announces the two computed properties HasSignaturePosition and
 * PositionSummary. StatusText is rewritten by the FilePath, IsPlacingSignature,
 * SetSignaturePosition and ClearPosition paths, so it always reflects the last of these steps.
 */
using Microsoft.Win32;

namespace PdfSigner.ViewModels;

public class PreviewViewModel : BaseViewModel
{
    private string  _filePath        = "";
    private bool    _hasFile;
    private string  _statusText      = "Odaberite PDF dokument za pregled.";
    private int?    _signaturePage;
    private double? _signatureX;
    private double? _signatureY;
    private double? _signatureWidth;
    private double? _signatureHeight;
    private bool    _isPlacingSignature;

    public PreviewViewModel()
    {
        BrowseCommand        = new RelayCommand(Browse);
        // The command can run only while a full position exists; because RelayCommand routes
        // CanExecuteChanged through CommandManager, the button state refreshes on WPF's requery,
        // not on NotifyPosition.
        ClearPositionCommand = new RelayCommand(ClearPosition, () => HasSignaturePosition);
    }

    // ------------------------------------------------------------------ File

    public string FilePath
    {
        get => _filePath;
        set
        {
            // Assigning the path already held returns here, so an existing position and status
            // survive.
            if (!Set(ref _filePath, value)) return;
            // HasFile is checked only when the path is assigned. It must be updated before
            // ClearPosition, which reads it to choose the status text. A position chosen on the
            // previous document does not carry over to another one.
            HasFile    = System.IO.File.Exists(value);
            ClearPosition();
        }
    }

    public bool HasFile
    {
        get => _hasFile;
        private set => Set(ref _hasFile, value);
    }

    // ------------------------------------------------------------------ Position picking

    public bool IsPlacingSignature
    {
        get => _isPlacingSignature;
        set
        {
            // The status is rewritten even when Set sees no change: the placing prompt while
            // placing, otherwise the summary if a position exists, otherwise the loaded file name.
            Set(ref _isPlacingSignature, value);
            StatusText = value ? "Kliknite na dokument da odaberete poziciju potpisa."
                       : HasSignaturePosition ? PositionSummary
                       : $"Učitan: {System.IO.Path.GetFileName(FilePath)}";
        }
    }

    public int? SignaturePage
    {
        get => _signaturePage;
        set { Set(ref _signaturePage, value); NotifyPosition(); }
    }

    public double? SignatureX
    {
        get => _signatureX;
        set { Set(ref _signatureX, value); NotifyPosition(); }
    }

    public double? SignatureY
    {
        get => _signatureY;
        set { Set(ref _signatureY, value); NotifyPosition(); }
    }

    public double? SignatureWidth
    {
        get => _signatureWidth;
        set { Set(ref _signatureWidth, value); NotifyPosition(); }
    }

    public double? SignatureHeight
    {
        get => _signatureHeight;
        set { Set(ref _signatureHeight, value); NotifyPosition(); }
    }

    /// <summary>
    /// A partial set, e.g. a page and X without the other three, counts as no position.
    /// </summary>
    public bool HasSignaturePosition =>
        SignaturePage.HasValue && SignatureX.HasValue &&
        SignatureY.HasValue && SignatureWidth.HasValue && SignatureHeight.HasValue;

    /// <summary>
    /// With page 1, X=100.4, Y=50.6, width 150 and height 60, F0 rounds to "str. 1, X=100 Y=51
    /// (150×60 pt)".
    /// </summary>
    public string PositionSummary =>
        HasSignaturePosition
            ? $"Potpis: str. {SignaturePage}, X={SignatureX:F0} Y={SignatureY:F0} " +
              $"({SignatureWidth:F0}×{SignatureHeight:F0} pt)"
            : "Pozicija nije odabrana.";

    // ------------------------------------------------------------------ Status

    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    // ------------------------------------------------------------------ Commands

    public System.Windows.Input.ICommand BrowseCommand        { get; }
    public System.Windows.Input.ICommand ClearPositionCommand { get; }

    // ------------------------------------------------------------------ Methods

    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title  = "Odaberi PDF dokument za pregled",
            Filter = "PDF datoteke (*.pdf)|*.pdf|Sve datoteke (*.*)|*.*",
        };
        // ShowDialog returns a nullable bool; cancelling gives false and leaves FilePath as it
        // was.
        if (dialog.ShowDialog() == true)
            FilePath = dialog.FileName;
    }

    /// <summary>Sets the chosen signature position and leaves placing mode.</summary>
    public void SetSignaturePosition(int page, double x, double y, double width, double height)
    {
        // Each setter notifies the computed properties, but HasSignaturePosition turns true only
        // after the fifth assignment, the height.
        SignaturePage    = page;
        SignatureX       = x;
        SignatureY       = y;
        SignatureWidth   = width;
        SignatureHeight  = height;
        IsPlacingSignature = false;
        StatusText       = PositionSummary;
    }

    public void ClearPosition()
    {
        // Nulling any one field is enough to make HasSignaturePosition false; all five are cleared
        // so a later partial set can't revive stale values.
        SignaturePage   = null;
        SignatureX      = null;
        SignatureY      = null;
        SignatureWidth  = null;
        SignatureHeight = null;
        StatusText      = HasFile ? $"Učitan: {System.IO.Path.GetFileName(FilePath)}"
                                  : "Odaberite PDF dokument za pregled.";
    }

    /// <summary>
    /// The two computed properties have no backing field, so every coordinate setter must raise
    /// their change events explicitly.
    /// </summary>
    private void NotifyPosition()
    {
        OnPropertyChanged(nameof(HasSignaturePosition));
        OnPropertyChanged(nameof(PositionSummary));
    }
}
