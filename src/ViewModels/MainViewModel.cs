using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PdfSigner.Models;
using PdfSigner.Services;

namespace PdfSigner.ViewModels;

/// <summary>
/// Glavni view model: dokument iz Preview, certifikat, razina potpisa, TSA profil i vidljivi
/// potpis, te naredba koja potpisuje i otvara rezultat u validaciji.
/// </summary>
public class MainViewModel : BaseViewModel
{
    private readonly TsaProfileService _tsaService = new();
    private readonly PdfSigningService _signingService = new();
    private readonly byte[] _iconPng;

    private CertificateItem? _selectedCertificate;
    private SignatureLevel   _selectedLevel = SignatureLevel.PadesBaselineB;
    private TsaProfile?      _selectedTsaProfile;
    private string           _tsaName     = "";
    private string           _tsaUrl      = "";
    private string?          _tsaUsername;
    private string?          _tsaPassword;
    private string           _signerDisplayName = "Ime potpisnika";
    private int              _selectedTabIndex;
    private bool             _isSignatureConfigExpanded;
    private bool             _isVisibleSignatureExpanded;
    private bool             _isSigning;
    private string           _statusText = "Odaberite dokument i certifikat za potpisivanje.";

    public MainViewModel()
    {
        // Ikona potpisa se isporučuje uz program; bez nje pregled i potpis ostaju bez ikone.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "signature-icon.png");
        _iconPng = File.Exists(iconPath) ? File.ReadAllBytes(iconPath) : Array.Empty<byte>();
        SignatureIconDataUrl = _iconPng.Length > 0 ? "data:image/png;base64," + Convert.ToBase64String(_iconPng) : "";

        Certificates = new ObservableCollection<CertificateItem>(CertificateStoreService.LoadSigningCertificates());
        TsaProfiles  = new ObservableCollection<TsaProfile>();
        // Selecting the last-used profile here fills the TSA fields before any view exists. The
        // password reaches the PasswordBox only later, when the view assigns SyncPasswordBox.
        ReloadTsaProfiles(_tsaService.LastUsedProfileName);

        // IsSigning keeps a second run from starting while one is awaited. The button is enabled
        // again only after the requery in the finally block of Sign.
        SignCommand             = new RelayCommand(Sign, () => !IsSigning && Preview.HasFile && SelectedCertificate != null);
        SaveTsaProfileCommand   = new RelayCommand(SaveTsaProfile);
        // Built-in profiles cannot be deleted; DeleteTsaProfile checks the same rule again.
        DeleteTsaProfileCommand = new RelayCommand(DeleteTsaProfile, () => SelectedTsaProfile is { IsBuiltIn: false });
    }

    public PreviewViewModel    Preview    { get; } = new();
    public ValidationViewModel Validation { get; } = new();

    private Action<string>? _syncPasswordBox;

    /// <summary>
    /// Postavlja lozinku u PasswordBox (ne podržava binding). Pri postavljanju odmah prenosi
    /// lozinku profila vraćenog pri pokretanju.
    /// </summary>
    public Action<string>? SyncPasswordBox
    {
        get => _syncPasswordBox;
        set
        {
            _syncPasswordBox = value;
            // This pushes the password already loaded at startup, because SelectedTsaProfile was
            // set while no callback existed. A null password is sent as "".
            value?.Invoke(TsaPassword ?? "");
        }
    }

    public Action<string>? OnSigningSucceeded { get; set; }

    // ------------------------------------------------------------------ Certifikat i razina

    public ObservableCollection<CertificateItem> Certificates { get; }

    public CertificateItem? SelectedCertificate
    {
        get => _selectedCertificate;
        set
        {
            // Set returns false for the same certificate, so reselecting it keeps a name the user
            // edited. Choosing another certificate overwrites that name, and a null selection
            // leaves it unchanged.
            if (!Set(ref _selectedCertificate, value)) return;
            if (value != null) SignerDisplayName = value.SignerName;
        }
    }

    public IReadOnlyList<SignatureLevel> SignatureLevels { get; } = Enum.GetValues<SignatureLevel>();

    public SignatureLevel SelectedLevel
    {
        get => _selectedLevel;
        set => Set(ref _selectedLevel, value);
    }

    public string SignerDisplayName
    {
        get => _signerDisplayName;
        set => Set(ref _signerDisplayName, value);
    }

    public string SignatureIconDataUrl { get; }

    // ------------------------------------------------------------------ TSA profili

    public ObservableCollection<TsaProfile> TsaProfiles { get; }

    public TsaProfile? SelectedTsaProfile
    {
        get => _selectedTsaProfile;
        set
        {
            // A null selection, such as after a delete or an unmatched name, leaves the TSA fields
            // as they were.
            if (!Set(ref _selectedTsaProfile, value) || value == null) return;
            TsaName     = value.Name;
            TsaUrl      = value.Url;
            TsaUsername = value.Username;
            TsaPassword = value.Password;
            // A PasswordBox cannot be bound, so the password is pushed to it on every profile
            // change.
            _syncPasswordBox?.Invoke(value.Password ?? "");
        }
    }

    public string TsaName
    {
        get => _tsaName;
        set => Set(ref _tsaName, value);
    }

    public string TsaUrl
    {
        get => _tsaUrl;
        set => Set(ref _tsaUrl, value);
    }

    public string? TsaUsername
    {
        get => _tsaUsername;
        set => Set(ref _tsaUsername, value);
    }

    public string? TsaPassword
    {
        get => _tsaPassword;
        set => Set(ref _tsaPassword, value);
    }

    // ------------------------------------------------------------------ Prikaz

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => Set(ref _selectedTabIndex, value);
    }

    public bool IsSignatureConfigExpanded
    {
        get => _isSignatureConfigExpanded;
        // IsOverlayVisible is derived from both panels, so each of them raises its change.
        set { if (Set(ref _isSignatureConfigExpanded, value)) OnPropertyChanged(nameof(IsOverlayVisible)); }
    }

    public bool IsVisibleSignatureExpanded
    {
        get => _isVisibleSignatureExpanded;
        set { if (Set(ref _isVisibleSignatureExpanded, value)) OnPropertyChanged(nameof(IsOverlayVisible)); }
    }

    /// <summary>Prekrivač ispod otvorenih panela; klik na njega ih zatvara.</summary>
    public bool IsOverlayVisible => IsSignatureConfigExpanded || IsVisibleSignatureExpanded;

    public bool IsSigning
    {
        get => _isSigning;
        private set => Set(ref _isSigning, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => Set(ref _statusText, value);
    }

    public ICommand SignCommand             { get; }
    public ICommand SaveTsaProfileCommand   { get; }
    public ICommand DeleteTsaProfileCommand { get; }

    // ------------------------------------------------------------------ Naredbe

    private TsaProfile CurrentTsaProfile() =>
        new() { Name = TsaName.Trim(), Url = TsaUrl.Trim(), Username = TsaUsername, Password = TsaPassword };

    /// <summary>
    /// The name and URL are trimmed before saving, and the reload selects the profile by that
    /// trimmed name.
    /// </summary>
    private void SaveTsaProfile()
    {
        var profile = CurrentTsaProfile();
        if (!_tsaService.SaveUserProfile(profile))
        {
            MessageBox.Show("TSA profil nije spremljen: naziv i URL su obavezni, a datoteka postavki mora biti zapisiva.", "TSA profil",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ReloadTsaProfiles(profile.Name);
    }

    private void DeleteTsaProfile()
    {
        if (SelectedTsaProfile is not { IsBuiltIn: false } profile) return;
        _tsaService.DeleteUserProfile(profile.Name);
        // Nothing is selected after a delete, so the fields keep the deleted profile's values.
        ReloadTsaProfiles(null);
    }

    /// <summary>A user profile with a built-in's name is listed after it, so the last match is the user's.</summary>
    private void ReloadTsaProfiles(string? selectName)
    {
        TsaProfiles.Clear();
        foreach (var p in _tsaService.GetAllProfiles()) TsaProfiles.Add(p);
        SelectedTsaProfile = TsaProfiles.LastOrDefault(p => p.Name == selectName);
    }

    /// <summary>
    /// The method is async void because it is a command handler. Everything after the save dialog
    /// is caught below and shown in StatusText.
    /// </summary>
    private async void Sign()
    {
        var input = Preview.FilePath;
        var dialog = new SaveFileDialog
        {
            Title            = "Spremi potpisani PDF",
            Filter           = "PDF datoteke (*.pdf)|*.pdf",
            FileName         = Path.GetFileNameWithoutExtension(input) + "_potpisan.pdf",
            InitialDirectory = Path.GetDirectoryName(input),
        };
        if (dialog.ShowDialog() != true) return;

        // All inputs are captured before the await, so edits made during background signing do not
        // affect this run.
        var output      = dialog.FileName;
        // The CanExecute of SignCommand requires a selected certificate.
        var certificate = SelectedCertificate!.Certificate;
        var level       = SelectedLevel;
        // A blank URL means no timestamp. Otherwise the current fields are used even if they were
        // never saved as a profile.
        var tsa         = string.IsNullOrWhiteSpace(TsaUrl) ? null : CurrentTsaProfile();
        var visible     = Preview.HasSignaturePosition
            ? new VisibleSignatureOptions(Preview.SignaturePage!.Value, Preview.SignatureX!.Value, Preview.SignatureY!.Value,
                Preview.SignatureWidth!.Value, Preview.SignatureHeight!.Value, SignerDisplayName, _iconPng)
            : null;

        IsSigning  = true;
        StatusText = "Potpisivanje u tijeku...";
        try
        {
            // The signing runs off the UI thread. The code after the await resumes on it, so the
            // property setters below update the bindings.
            await Task.Run(() => _signingService.Sign(input, output, certificate, level, tsa, visible));
            // The profile is remembered only when a TSA was given and the level is not
            // PadesBaselineB. Its name may be one that was never saved.
            if (tsa != null && level != SignatureLevel.PadesBaselineB) _tsaService.LastUsedProfileName = tsa.Name;
            StatusText = $"Dokument je potpisan: {output}";
            Validation.LoadAndValidate(output);
            OnSigningSucceeded?.Invoke(output);
        }
        catch (Exception ex)
        {
            StatusText = ex.Message;
        }
        finally
        {
            IsSigning = false;
            // WPF does not know that IsSigning affects CanExecute, so the requery is forced here
            // to re-enable the Sign button.
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
