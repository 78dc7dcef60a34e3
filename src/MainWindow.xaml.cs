/*
 * Code-behind for the main WPF window. It hosts two WebView2 PDF viewers that load a local
 * viewer.html: a preview where the user places the signature rectangle, and a validation view that
 * draws highlights over validated signatures. View-model property changes are turned into
 * JavaScript calls on the viewers. JSON web messages from the viewers, keyed by a "type" field,
 * are turned back into view-model updates. Documents load only after a viewer posts
 * "viewerLoaded", and validation highlights wait for that too, being sent again on "ready". A
 * button compares the running version with a remote JSON file.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PdfSigner.ViewModels;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PdfSigner
{
    public partial class MainWindow : Window
    {
        // ── Provjera verzije ──
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8), DefaultRequestHeaders = { { "User-Agent", "PdfSigner/1.1" } } };
        /// <summary>
        /// Compared with the remote "version" value by IsNewerVersion.
        /// </summary>
        private const string CurrentVersion = "1.2.0";
        /// <summary>
        /// The response must be JSON with a string "version" property. If it is missing,
        /// GetProperty throws and CheckUpdate_Click reports the error.
        /// </summary>
        private const string VersionUrl = "https://www.updates.example/aplikacije/files/pdfsigner-version.json";

        /// <summary>
        /// Assigned in OnWindowLoaded. Code that runs before that, or after a failed init, checks
        /// CoreWebView2 for null and returns early.
        /// </summary>
        private WebView2 _pdfWebView = null!;
        /// <summary>
        /// Created only the first time the validation tab (index 1) is selected, so every use goes
        /// through null-conditional access.
        /// </summary>
        private WebView2 _validationWebView = null!;
        private PreviewViewModel? _previewVm;
        private ValidationViewModel? _validationVm;
        /// <summary>
        /// Set by the preview viewer's "viewerLoaded" message. Until then, FilePath changes do not
        /// load anything, and the message handler loads the current file instead.
        /// </summary>
        private bool _viewerReady;
        /// <summary>
        /// The same gate for the validation viewer. It also decides whether a new Result sends
        /// highlights immediately.
        /// </summary>
        private bool _validationViewerReady;
        /// <summary>
        /// Set before the first await, so another SelectionChanged during initialisation cannot
        /// create a second viewer. It stays true even if initialisation fails.
        /// </summary>
        private bool _validationWebViewInitialized;
        /// <summary>
        /// NaN means nothing is saved. On collapse it holds the left column's ActualWidth, and on
        /// expand it is read once and then reset to NaN.
        /// </summary>
        private double _savedValidationRightWidth = double.NaN;
        /// <summary>
        /// Columns 0 and 2 of ValidationOuterGrid, taken in OnWindowLoaded.
        /// ValidationCollapseBtn_Click does nothing while they are null.
        /// </summary>
        private ColumnDefinition? _valLeftCol;
        private ColumnDefinition? _valRightCol;
        /// <summary>
        /// Signatures whose PropertyChanged currently has OnSignatureRevocationChanged attached.
        /// The list lets exactly those handlers be detached when Result is replaced.
        /// </summary>
        private readonly List<Models.PdfSignatureValidationDetail> _subscribedSignatures = new();

        public MainWindow()
        {
            InitializeComponent();
            var iconPath = Path.Combine(AppContext.BaseDirectory, "app.ico");
            if (File.Exists(iconPath))
                Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(iconPath));

            // The hooks are wired only if the DataContext is already a MainViewModel once
            // InitializeComponent has run.
            if (DataContext is MainViewModel vm)
            {
                // PasswordBox.Password is not bindable, so the view model gets a callback to push
                // a value into the box. TsaPasswordBox_PasswordChanged handles the other
                // direction.
                vm.SyncPasswordBox = (pwd) => TsaPasswordBox.Password = pwd;
                _previewVm = vm.Preview;
                _validationVm = vm.Validation;
                vm.PropertyChanged += OnMainViewModelPropertyChanged;
                // Called by the view model after a successful signing, and used to switch to the
                // validation tab.
                vm.OnSigningSucceeded = OnSigningSucceeded;
            }
            if (_previewVm != null)
                _previewVm.PropertyChanged += OnPreviewPropertyChanged;
            if (_validationVm != null)
                _validationVm.PropertyChanged += OnValidationPropertyChanged;
            // The preview WebView2 is created on Loaded rather than here.
            Loaded += OnWindowLoaded;
        }

        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            _valLeftCol  = ValidationOuterGrid.ColumnDefinitions[0];
            _valRightCol = ValidationOuterGrid.ColumnDefinitions[2];
            var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            _pdfWebView = new WebView2 { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
            // Inserted as the container's first child, so any other children declared in XAML come
            // after it.
            WebViewContainer.Children.Insert(0, _pdfWebView);
            try
            {
                // Both viewers use the shared environment App.WebView2Env.
                await _pdfWebView.EnsureCoreWebView2Async(App.WebView2Env);
                _pdfWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("pdfapp.local", wwwroot, CoreWebView2HostResourceAccessKind.Allow);
                // Subscribed before Navigate, so the page's "viewerLoaded" message cannot arrive
                // unobserved.
                _pdfWebView.CoreWebView2.WebMessageReceived += OnWebMessageReceived;
                _pdfWebView.CoreWebView2.Navigate("https://pdfapp.local/viewer.html");
            }
            catch (Exception ex)
            {
                // On failure the control stays without a CoreWebView2. Later calls then stop at
                // their null checks instead of throwing.
                MessageBox.Show($"WebView2 nije dostupan: {ex.Message}\n\nInstalirati Microsoft Edge WebView2 Runtime.", "Greška inicijalizacije", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the validation tab (index 1) triggers creation, and only once.
            if (MainTabControl.SelectedIndex != 1 || _validationWebViewInitialized) return;
            _validationWebViewInitialized = true;

            var wwwroot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
            _validationWebView = new WebView2 { HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, VerticalAlignment = System.Windows.VerticalAlignment.Stretch };
            ValidationWebViewContainer.Children.Insert(0, _validationWebView);
            try
            {
                await _validationWebView.EnsureCoreWebView2Async(App.WebView2Env);
                _validationWebView.CoreWebView2.SetVirtualHostNameToFolderMapping("pdfapp.local", wwwroot, CoreWebView2HostResourceAccessKind.Allow);
                _validationWebView.CoreWebView2.WebMessageReceived += OnValidationWebMessageReceived;
                _validationWebView.CoreWebView2.Navigate("https://pdfapp.local/viewer.html");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"WebView2 nije dostupan: {ex.Message}\n\nInstalirati Microsoft Edge WebView2 Runtime.", "Greška inicijalizacije", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Messages from the preview viewer. Unknown types are ignored, and malformed JSON or a
        /// missing property throws inside the try and is dropped silently.
        /// </summary>
        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var json = e.TryGetWebMessageAsString();
                using var doc = JsonDocument.Parse(json);
                var type = doc.RootElement.GetProperty("type").GetString();

                switch (type)
                {
                    case "viewerLoaded":
                        _viewerReady = true;
                        // Covers a file chosen before the viewer was ready, which
                        // OnPreviewPropertyChanged skipped because _viewerReady was false.
                        if (_previewVm != null && File.Exists(_previewVm.FilePath))
                            _ = LoadPdfIntoViewer(_previewVm.FilePath);
                        break;
                    case "position":
                        int page   = doc.RootElement.GetProperty("page").GetInt32();
                        double x   = doc.RootElement.GetProperty("x").GetDouble();
                        double y   = doc.RootElement.GetProperty("y").GetDouble();
                        double w   = doc.RootElement.GetProperty("width").GetDouble();
                        double h   = doc.RootElement.GetProperty("height").GetDouble();
                        // The coordinates are passed to the view model unchanged, through the
                        // window's Dispatcher, in whatever units the viewer reports.
                        Dispatcher.Invoke(() => _previewVm?.SetSignaturePosition(page, x, y, w, h));
                        break;
                }
            }
            catch { /* ignored */ }
        }

        private void OnValidationWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var json = e.TryGetWebMessageAsString();
                using var doc = JsonDocument.Parse(json);
                var type = doc.RootElement.GetProperty("type").GetString();

                switch (type)
                {
                    case "viewerLoaded":
                        _validationViewerReady = true;
                        // Placing mode is turned off so the validation viewer never lets the user
                        // position a signature.
                        _validationWebView.CoreWebView2.ExecuteScriptAsync("window.setPlacingMode(false)");
                        if (_validationVm != null && File.Exists(_validationVm.FilePath))
                            _ = LoadPdfIntoValidationViewer(_validationVm.FilePath);
                        break;
                    // The "ready" message marks the viewer usable in the view model and resends
                    // any highlights.
                    case "ready":
                        _validationWebView.CoreWebView2.ExecuteScriptAsync("window.setPlacingMode(false)");
                        if (_validationVm != null)
                            Dispatcher.Invoke(() => _validationVm.IsPdfViewerReady = true);
                        // loadPdf drops earlier highlights, so a result set while the document was
                        // loading is sent again now.
                        if (_validationVm?.Result != null)
                            _ = SendSignatureHighlights(_validationVm.Result);
                        break;
                    case "signatureHover":
                        // Signature indices here match PdfSignatureValidationDetail.Index. An
                        // index of 0 would clear the hover in SetSignatureHover.
                        int hoverIdx = doc.RootElement.GetProperty("index").GetInt32();
                        Dispatcher.Invoke(() => SetSignatureHover(hoverIdx, scrollIntoView: true));
                        break;
                    case "signatureHoverOut":
                        Dispatcher.Invoke(() => SetSignatureHover(0));
                        break;
                    case "signatureClick":
                        int clkIdx = doc.RootElement.GetProperty("index").GetInt32();
                        Dispatcher.Invoke(() => ToggleSignatureExpanded(clkIdx));
                        break;
                }
            }
            catch { /* ignored */ }
        }

        /// <summary>
        /// Marks exactly the signatures whose Index equals index as hovered and clears all others.
        /// Any index of 0 or less clears every card. For example, index 2 with signatures 1, 2 and
        /// 3 sets IsHovered only on 2.
        /// </summary>
        private void SetSignatureHover(int index, bool scrollIntoView = false)
        {
            if (_validationVm?.Result == null) return;
            foreach (var sig in _validationVm.Result.Signatures)
                sig.IsHovered = index > 0 && sig.Index == index;

            // Only hovers that come from the viewer scroll the card list; card-originated hovers
            // pass false.
            if (scrollIntoView && index > 0)
                BringSignatureCardIntoView(index);
        }

        private void ToggleSignatureExpanded(int index)
        {
            if (_validationVm?.Result == null) return;
            // An index that matches no signature is ignored.
            var sig = _validationVm.Result.Signatures.FirstOrDefault(s => s.Index == index);
            if (sig == null) return;
            sig.IsExpanded = !sig.IsExpanded;
            BringSignatureCardIntoView(index);
        }

        private void BringSignatureCardIntoView(int index)
        {
            if (_validationVm?.Result == null) return;
            var sig = _validationVm.Result.Signatures.FirstOrDefault(s => s.Index == index);
            if (sig == null) return;
            // ContainerFromItem gives null when no container has been generated for the item, and
            // then nothing is scrolled.
            var container = SignaturesItemsControl.ItemContainerGenerator.ContainerFromItem(sig) as System.Windows.FrameworkElement;
            container?.BringIntoView();
        }

        /// <summary>
        /// Only a SignerDisplayName change reaches the viewer. It resends the name and icon and
        /// redraws the overlay already placed.
        /// </summary>
        private async void OnMainViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainViewModel.SignerDisplayName)) return;
            if (_pdfWebView?.CoreWebView2 == null) return;
            if (DataContext is not MainViewModel vm) return;
            // Serializing the name yields a quoted, escaped JavaScript string literal that can be
            // embedded directly in the script.
            var name = JsonSerializer.Serialize(vm.SignerDisplayName);
            var icon = vm.SignatureIconDataUrl;
            await _pdfWebView.CoreWebView2.ExecuteScriptAsync($"window.setSignatureInfo({name}, '{icon}'); window.redrawSignatureOverlay()");
        }

        /// <summary>
        /// Loads only when the file exists and the viewer has announced itself; otherwise the
        /// "viewerLoaded" handler loads the file later.
        /// </summary>
        private void OnPreviewPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(PreviewViewModel.FilePath)) return;
            if (_previewVm != null && File.Exists(_previewVm.FilePath) && _viewerReady)
                _ = LoadPdfIntoViewer(_previewVm.FilePath);
        }

        /// <summary>
        /// Sets the signer info before loadPdf, so the signature overlay has the current name and
        /// icon when the document is drawn.
        /// </summary>
        private async Task LoadPdfIntoViewer(string filePath)
        {
            if (_pdfWebView?.CoreWebView2 == null || _previewVm == null) return;
            try
            {
                _previewVm.StatusText = "Učitavanje dokumenta...";

                // Used only when the DataContext is not a MainViewModel.
                var signerName = "Ime potpisnika";
                var iconDataUrl = "";
                if (DataContext is MainViewModel vm)
                {
                    signerName = vm.SignerDisplayName;
                    iconDataUrl = vm.SignatureIconDataUrl;
                }
                await _pdfWebView.CoreWebView2.ExecuteScriptAsync($"window.setSignatureInfo({JsonSerializer.Serialize(signerName)}, '{iconDataUrl}')");

                // The whole file travels inside one script string as a base64 data URL, about 4/3
                // of the file size: a 3 MB PDF becomes about 4 MB of text. Base64 contains no
                // quote characters, so the single-quoted literal stays intact.
                var bytes = await File.ReadAllBytesAsync(filePath);
                var base64 = Convert.ToBase64String(bytes);
                var dataUrl = $"data:application/pdf;base64,{base64}";

                await _pdfWebView.CoreWebView2.ExecuteScriptAsync($"window.loadPdf('{dataUrl}')");
            }
            catch (Exception ex) { _previewVm.StatusText = $"Greška pri učitavanju: {ex.Message}"; }
        }

        private void OnValidationPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ValidationViewModel.FilePath):
                    if (_validationVm == null) break;
                    if (!File.Exists(_validationVm.FilePath))
                    {
                        // A missing file, such as a cleared path, empties the rendered pages and
                        // hides the zoom controls by element id. This happens only if the
                        // validation viewer exists.
                        _validationWebView?.CoreWebView2?.ExecuteScriptAsync("document.getElementById('pages-container').innerHTML = '';document.getElementById('zoom-controls').style.display='none';");
                        break;
                    }
                    // If the viewer is not ready yet, its "viewerLoaded" handler loads the file
                    // instead.
                    if (!_validationViewerReady) break;
                    _ = LoadPdfIntoValidationViewer(_validationVm.FilePath);
                    break;

                case nameof(ValidationViewModel.Result):
                    // Detaches from the previous result's signatures first, so replaced objects no
                    // longer trigger resends and no signature gets the handler twice.
                    foreach (var sig in _subscribedSignatures)
                        sig.PropertyChanged -= OnSignatureRevocationChanged;
                    _subscribedSignatures.Clear();

                    if (_validationVm?.Result != null)
                    {
                        foreach (var sig in _validationVm.Result.Signatures)
                        {
                            sig.PropertyChanged += OnSignatureRevocationChanged;
                            _subscribedSignatures.Add(sig);
                        }
                        // Highlights are sent only once the validation viewer has announced
                        // itself. If the viewer is not ready yet, this step is skipped, and the
                        // highlights are sent when the viewer reports the document ready.
                        if (_validationViewerReady)
                            _ = SendSignatureHighlights(_validationVm.Result);
                    }
                    break;
            }
        }

        /// <summary>
        /// A recorded revocation result, for either the signature or its timestamp, resends the
        /// full highlight set, so each rectangle carries the current EffectiveStatusColor.
        /// </summary>
        private void OnSignatureRevocationChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Models.PdfSignatureValidationDetail.HasRevocationResult)
                && e.PropertyName != nameof(Models.PdfSignatureValidationDetail.TsaHasRevocationResult))
                return;
            if (_validationVm?.Result != null && _validationViewerReady)
                _ = SendSignatureHighlights(_validationVm.Result);
        }

        private async Task SendSignatureHighlights(Models.PdfValidationResultItem result)
        {
            if (_validationWebView?.CoreWebView2 == null) return;
            // Signatures without a visible rectangle get no highlight. Each entry carries its
            // index, page, rectangle, colour and a "Potpis N" label, serialized as a JSON array
            // literal passed straight to drawSignatureHighlights.
            var payload = result.Signatures
                .Where(s => s.HasVisibleRect)
                .Select(s => new { index = s.Index, page = s.SignaturePage,
                    x = s.SigX, y = s.SigY, width = s.SigWidth, height = s.SigHeight,
                    color = s.EffectiveStatusColor, label = $"Potpis {s.Index}" });
            var json = JsonSerializer.Serialize(payload);
            await _validationWebView.CoreWebView2.ExecuteScriptAsync($"window.drawSignatureHighlights({json})");
        }

        /// <summary>
        /// Unlike the preview loader, failures here appear in a message box, and no status text is
        /// set.
        /// </summary>
        private async Task LoadPdfIntoValidationViewer(string filePath)
        {
            if (_validationWebView?.CoreWebView2 == null) return;
            try
            {
                var bytes = await File.ReadAllBytesAsync(filePath);
                var base64 = Convert.ToBase64String(bytes);
                var dataUrl = $"data:application/pdf;base64,{base64}";
                await _validationWebView.CoreWebView2.ExecuteScriptAsync($"window.loadPdf('{dataUrl}')");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Dokument nije moguće učitati: {ex.Message}", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The position is already stored in the view model by the "position" messages, so
        /// accepting only returns to tab 0.
        /// </summary>
        private void AcceptPositionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                vm.SelectedTabIndex = 0;
        }

        /// <summary>
        /// Clears the stored position first, then removes the overlay in the viewer and re-enters
        /// placing mode so a new rectangle can be drawn.
        /// </summary>
        private async void ClearPositionBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_previewVm == null || _pdfWebView?.CoreWebView2 == null) return;
            _previewVm.ClearPosition();
            await _pdfWebView.CoreWebView2.ExecuteScriptAsync("window.clearSignaturePosition(); window.setPlacingMode(true)");
        }

        // The signed file is already the validation tab's FilePath; selecting the tab creates its
        // viewer on first use, which then loads the file.
        private void OnSigningSucceeded(string signedFilePath) => MainTabControl.SelectedIndex = 1;

        /// <summary>
        /// Collapsing stores the left column's ActualWidth and gives the left column all the space.
        /// Expanding restores that width with a 460 MinWidth, or uses 500 when nothing is saved
        /// (NaN &gt; 0 is false). Example: collapsing at 620 px stores 620, and the next expand
        /// sets the left column to 620 and resets the store to NaN.
        /// </summary>
        private void ValidationCollapseBtn_Click(object sender, RoutedEventArgs e)
        {
            if (_valLeftCol == null || _valRightCol == null) return;
            if (ValidationRightPanel.Visibility == Visibility.Collapsed)
            {
                // Expand
                var savedWidth = _savedValidationRightWidth > 0 ? _savedValidationRightWidth : 500;
                _valLeftCol.Width    = new GridLength(savedWidth);
                _valLeftCol.MinWidth = 460;
                _valRightCol.Width   = new GridLength(1, GridUnitType.Star);
                ValidationRightPanel.Visibility = Visibility.Visible;
                _savedValidationRightWidth = double.NaN;
                ValidationCollapseBtnIcon.Text = "▶";
            }
            else
            {
                // Collapse — left takes all space
                _savedValidationRightWidth = _valLeftCol.ActualWidth;
                _valLeftCol.Width    = new GridLength(1, GridUnitType.Star);
                _valLeftCol.MinWidth = 0;
                _valRightCol.Width   = new GridLength(0);
                ValidationRightPanel.Visibility = Visibility.Collapsed;
                ValidationCollapseBtnIcon.Text = "◀";
            }
        }

        /// <summary>
        /// Hovering a card marks it without scrolling the card list, highlights the signature in
        /// the viewer, and scrolls the viewer to it only when it has a visible rectangle. The
        /// script calls are not awaited.
        /// </summary>
        private void SignatureCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement el && el.DataContext is Models.PdfSignatureValidationDetail sig)
            {
                SetSignatureHover(sig.Index); // bez scroll/expand
                if (_validationWebView?.CoreWebView2 != null)
                {
                    _validationWebView.CoreWebView2.ExecuteScriptAsync($"window.highlightSignature({sig.Index})");
                    if (sig.HasVisibleRect)
                        _validationWebView.CoreWebView2.ExecuteScriptAsync($"window.scrollToSignature({sig.Index})");
                }
            }
        }

        /// <summary>
        /// Clears the hover state on every card and removes the highlight in the viewer.
        /// </summary>
        private void SignatureCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            SetSignatureHover(0); // clear hover na kartama
            if (_validationWebView?.CoreWebView2 != null)
                _validationWebView.CoreWebView2.ExecuteScriptAsync("window.highlightSignature(null)");
        }

        /// <summary>
        /// Copies the password into the view model on every change.
        /// </summary>
        private void TsaPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainViewModel vm)
                vm.TsaPassword = TsaPasswordBox.Password;
        }

        /// <summary>
        /// A click on the overlay collapses both the signature configuration and the
        /// visible-signature sections.
        /// </summary>
        private void SigningOverlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.IsSignatureConfigExpanded = false;
                vm.IsVisibleSignatureExpanded = false;
            }
        }

        private void ScrollToChangelog_Click(object sender, RoutedEventArgs e)
        {
            ChangelogSection.BringIntoView();
        }

        /// <summary>
        /// The button stays disabled during the request, which the shared client limits to 8
        /// seconds, and the finally block re-enables it on success, failure or exception.
        /// </summary>
        private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
        {
            CheckUpdateBtn.IsEnabled = false;
            CheckUpdateText.Text = "Provjera...";
            CheckUpdateIcon.Text = "⏳";

            try
            {
                var json = await _http.GetStringAsync(VersionUrl);
                using var doc = JsonDocument.Parse(json);
                var newVersion = doc.RootElement.GetProperty("version").GetString() ?? "";

                if (IsNewerVersion(newVersion, CurrentVersion))
                {
                    CheckUpdateIcon.Text = "⬆";
                    CheckUpdateText.Text = $"Dostupna v{newVersion}";
                    CheckUpdateBtn.Background = new SolidColorBrush(Color.FromRgb(30, 132, 73));

                    var result = MessageBox.Show(
                        $"Dostupna je nova verzija aplikacije: v{newVersion}\n\nŽelite li otvoriti stranicu za preuzimanje?",
                        "Nova verzija dostupna", MessageBoxButton.YesNo, MessageBoxImage.Information);

                    if (result == MessageBoxResult.Yes)
                        Process.Start(new ProcessStartInfo("https://www.updates.example/aplikacije/pdfsigner.html") { UseShellExecute = true });
                }
                else
                {
                    CheckUpdateIcon.Text = "✅";
                    CheckUpdateText.Text = "Imate zadnju verziju";
                }
            }
            catch (Exception ex)
            {
                CheckUpdateIcon.Text = "⚠";
                CheckUpdateText.Text = "Greška pri provjeri";
                MessageBox.Show($"Nije moguće provjeriti verziju:\n{ex.Message}", "Greška", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                CheckUpdateBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Compares as System.Version when both strings parse. For example, "1.10.0" against
        /// "1.2.0" gives 1.10 &gt; 1.2, so it is newer, although an ordinal comparison would say
        /// older. Otherwise it falls back to ordinal string order: "1.3.0-beta" fails to parse and
        /// beats "1.2.0" because '3' &gt; '2', while an empty version compares lower and counts as
        /// not newer.
        /// </summary>
        private static bool IsNewerVersion(string latest, string current)
        {
            if (Version.TryParse(latest, out var lv) && Version.TryParse(current, out var cv))
                return lv > cv;
            return string.Compare(latest, current, StringComparison.Ordinal) > 0;
        }
    }
}
