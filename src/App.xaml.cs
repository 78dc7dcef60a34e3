/*
 * Checks at startup that a WebView2 runtime is present, and if so creates one shared WebView2
 * environment before normal startup continues. It tries four probes in turn: the SDK version
 * query, the machine registry, the user registry, and a file search of known runtime folders. If
 * every probe fails, it offers the bundled installer or tells the user how to get the runtime,
 * then shuts the app down without calling base startup. Any failure while creating the environment
 * is swallowed, leaving the static property null.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace PdfSigner
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once in OnStartup and stays null if the runtime check fails or environment creation
        /// throws, so every reader must handle null.
        /// </summary>
        public static Microsoft.Web.WebView2.Core.CoreWebView2Environment? WebView2Env { get; private set; }

        /// <summary>
        /// Because the method awaits CreateAsync, base.OnStartup runs only after environment
        /// creation has finished or failed.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            // Check if WebView2 Runtime is available before anything else
            if (!IsWebView2Available())
            {
                HandleMissingWebView2();
                // Returning here skips base.OnStartup; HandleMissingWebView2 has already requested
                // Shutdown on every one of its paths.
                return;
            }

            // Pre-initialize WebView2 environment with user data folder in local application data
            var userDataFolder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PdfSigner", "WebView2Data");
            // Exceptions from creating the folder or the environment are ignored, so startup still
            // proceeds with WebView2Env left null.
            try
            {
                System.IO.Directory.CreateDirectory(userDataFolder);
                WebView2Env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    userDataFolder: userDataFolder);
            }
            catch { }

            base.OnStartup(e);
        }

        /// <summary>
        /// Returns true at the first probe that reports a runtime; each probe has its own try, so a
        /// failing probe falls through to the next one instead of aborting the check.
        /// </summary>
        private static bool IsWebView2Available()
        {
            // 1) Runtime bootstrapper provided by WebView2 SDK
            try
            {
                // When no runtime is found this call throws, which the catch turns into a
                // fall-through; an empty result also counts as absent.
                var version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
                if (!string.IsNullOrEmpty(version))
                    return true;
            }
            catch { /* runtime not found */ }

            // 2) Registry (HKLM)
            string[] regPaths =
            {
                @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}",
                @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"
            };
            foreach (var rp in regPaths)
            {
                try
                {
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rp))
                    {
                        var pv = key?.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0")
                            return true;
                    }
                }
                catch { }
            }

            // 3) Registry (HKCU)
            foreach (var rp in regPaths)
            {
                try
                {
                    // The same two key paths are checked again under the current user.
                    using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(rp))
                    {
                        var pv = key?.GetValue("pv") as string;
                        if (!string.IsNullOrEmpty(pv) && pv != "0.0.0.0")
                            return true;
                    }
                }
                catch { }
            }

            // 4) Common runtime directories (compatible with older WebView2 installations)
            string[] possibleRuntimePaths =
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "EdgeWebView", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Microsoft", "EdgeWebView", "Application"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "EdgeWebView", "Application")
            };
            foreach (var rtPath in possibleRuntimePaths)
            {
                try
                {
                    // The search covers all subfolders of Application, so the executable counts
                    // wherever it sits below that folder.
                    if (Directory.Exists(rtPath) &&
                        Directory.EnumerateFiles(rtPath, "msedgewebview2.exe", SearchOption.AllDirectories).Any())
                        return true;
                }
                catch { /* continue */ }
            }

            // Reached only when all four probes found nothing.
            return false;
        }

        /// <summary>
        /// Offers the installer only if it sits next to the app's executable, and runs it with the
        /// runas verb to ask for elevation.
        /// </summary>
        private void HandleMissingWebView2()
        {
            var installerPath = Path.Combine(AppContext.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
            if (File.Exists(installerPath))
            {
                var result = MessageBox.Show(
                    "Microsoft Edge WebView2 Runtime nije instaliran.\n\n" +
                    "WebView2 je potreban za prikaz PDF dokumenata u aplikaciji.\n\n" +
                    "Kliknite Da za automatsku instalaciju (preuzimanje ~2 MB).",
                    "Nedostaje WebView2 Runtime",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.Yes);

                if (result == MessageBoxResult.Yes)
                {
                    try
                    {
                        var psi = new System.Diagnostics.ProcessStartInfo(installerPath, "/silent /install")
                        {
                            UseShellExecute = true,
                            Verb = "runas"
                        };
                        // Blocks until the installer exits before relaunching; if Start returns
                        // null, there is nothing to wait on.
                        System.Diagnostics.Process.Start(psi)?.WaitForExit();

                        // Restart application
                        var exe = Environment.ProcessPath;
                        // If ProcessPath is null, no new copy is started, but this instance still
                        // shuts down below.
                        if (exe != null)
                            System.Diagnostics.Process.Start(exe);
                    }
                    catch (Exception ex)
                    {
                        // This also catches a declined elevation prompt, since starting with runas
                        // then throws.
                        MessageBox.Show($"Instalacija WebView2 nije uspjela:\n{ex.Message}\n\n" +
                                        "Preuzmite ručno sa: https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                                        "Greška instalacije", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else
            {
                // With no bundled installer, the user is only told to install the runtime
                // manually.
                MessageBox.Show(
                    "Microsoft Edge WebView2 Runtime nije instaliran.\n\n" +
                    "WebView2 je potreban za prikaz PDF dokumenata u aplikaciji.\n\n" +
                    "Preuzmite i instalirajte runtime sa:\n" +
                    "https://go.microsoft.com/fwlink/p/?LinkId=2124703",
                    "Nedostaje WebView2 Runtime",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Every branch reaches this call, including a No answer and a relaunch, so the current
            // process always exits.
            Shutdown();
        }
    }
}
