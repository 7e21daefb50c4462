/*
 * Hosts the web workspace in an embedded WebView2 browser and keeps the Windows executable
 * current. The constructor builds the toolbar and wires events, and Initialize runs once the
 * window is shown. Initialize locks down the browser, sends each navigation either into the view
 * or to the system browser, and starts a timer. CheckUpdate is called from that timer, from
 * Initialize and from the toolbar; it fetches a signed manifest, downloads and verifies the new
 * executable into the data folder, and records it in readyUpdate. RestartForUpdate then starts a
 * copy of this executable in update mode and closes the window.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;

namespace SelveTo;

sealed class MainWindow : Form
{
    private readonly WebView2 web = new() { Dock = DockStyle.Fill };
    private readonly ToolStrip toolbar = new() { GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(8), BackColor = Color.White };
    private readonly ToolStripLabel status = new("Connecting securely…");
    /// <summary>
    /// Fires every 1,800,000 ms, that is every 30 minutes, for a background update check.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1800000 };
    /// <summary>
    /// Set while CheckUpdate runs, so a second call made while one is in progress returns at once.
    /// </summary>
    private bool checking;
    /// <summary>
    /// Path of a downloaded and verified executable; once it is set, no further download is
    /// attempted this session.
    /// </summary>
    private string? readyUpdate;

    public MainWindow()
    {
        Text = "SelveTo";
        Width = 1440;
        Height = 960;
        MinimumSize = new Size(900, 650);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);

        var back = new ToolStripButton("Back"); back.Click += (_, _) => { if (web.CanGoBack) web.GoBack(); };
        // CoreWebView2 is null until Initialize finishes, so Home does nothing before then.
        var home = new ToolStripButton("Home"); home.Click += (_, _) => web.CoreWebView2?.Navigate(Program.Origin + "/app");
        var refresh = new ToolStripButton("Refresh"); refresh.Click += (_, _) => web.Reload();
        // Opens the current page, or the origin if no page has loaded yet.
        var browser = new ToolStripButton("Open in browser"); browser.Click += (_, _) => OpenExternal(web.Source?.ToString() ?? Program.Origin);
        var update = new ToolStripButton("Check for updates"); update.Click += async (_, _) => await CheckUpdate(true);
        toolbar.Items.AddRange([back, home, refresh, browser, update, new ToolStripSeparator(), status]);
        Controls.Add(web);
        Controls.Add(toolbar);
        toolbar.Dock = DockStyle.Top;
        // Browser setup waits for Shown so the window and its status text appear before the
        // WebView2 environment is created.
        Shown += async (_, _) => await Initialize();
        FormClosed += (_, _) => timer.Stop();
        timer.Tick += async (_, _) => await CheckUpdate(false);
    }

    static bool IsApp(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" &&
        (u.Host == "workspace.example" || u.Host == "preview-host.example");

    /// <summary>
    /// Outside hosts allowed to load inside the view, matched exactly and only over https.
    /// </summary>
    static bool IsProvider(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https" &&
        (u.Host is "checkout.stripe.com" or "billing.stripe.com" or "connect.stripe.com" or
         "login.microsoftonline.com" or "login.live.com" or "accounts.google.com" or "appcenter.intuit.com" or "app.qbo.intuit.com" or "login.xero.com");

    static void OpenExternal(string url)
    {
        // Anything that is not an absolute https URL is dropped silently instead of being passed
        // to the shell.
        if (Uri.TryCreate(url, UriKind.Absolute, out var u) && u.Scheme == "https")
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private async Task Initialize()
    {
        try
        {
            // The user data folder under DataDir gives this app its own browser profile, and the
            // null browser folder makes WebView2 use the installed runtime.
            var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(Program.DataDir, "Browser"));
            await web.EnsureCoreWebView2Async(environment);
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            core.Settings.IsPasswordAutosaveEnabled = false;
            core.Settings.IsGeneralAutofillEnabled = false;
            // Every permission request from a page is refused.
            core.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
            // A certificate error cancels the request instead of letting the page load.
            core.ServerCertificateErrorDetected += (_, e) => e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            core.NavigationStarting += (_, e) => {
                // A navigation to any other host is stopped in the view and handed to
                // OpenExternal, which in turn drops anything that is not https.
                if (!IsApp(e.Uri) && !IsProvider(e.Uri) && e.Uri != "about:blank") { e.Cancel = true; OpenExternal(e.Uri); }
            };
            core.NewWindowRequested += (_, e) => {
                e.Handled = true;
                // Popups never open new windows: in-app links load in this view, and everything
                // else, including provider pages, goes to the system browser.
                if (IsApp(e.Uri)) core.Navigate(e.Uri); else OpenExternal(e.Uri);
            };
            core.NavigationCompleted += (_, e) => status.Text = e.IsSuccess ? "Connected · " + (web.Source?.Host ?? "SelveTo") : "Unable to connect. Check your internet connection, then Refresh.";
            // After a browser process failure, waits one second and then reloads the current page.
            core.ProcessFailed += async (_, _) => {
                status.Text = "Browser engine restarted. Reopening your workspace…";
                await Task.Delay(1000);
                web.Reload();
            };
            core.Navigate(Program.Origin);
            // The timer starts only after the first navigation is under way, and one check runs at
            // once instead of waiting for the first tick.
            timer.Start();
            await CheckUpdate(false);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // When the runtime is missing, the user is told and the runtime download page is
            // opened; the timer never starts, so no update checks run.
            status.Text = "Microsoft WebView2 is required.";
            MessageBox.Show("Install Microsoft Edge WebView2 Runtime from Microsoft's website, then reopen SelveTo.", "SelveTo");
            OpenExternal("https://developer.microsoft.com/en-us/microsoft-edge/webview2/");
        }
        catch (Exception) { status.Text = "SelveTo could not open. Use Open in browser or restart the application."; }
    }

    private async Task CheckUpdate(bool requested)
    {
        if (checking) return;
        checking = true;
        try
        {
            // Once an update is downloaded, a timer tick does nothing and a button press goes
            // straight to the restart prompt.
            if (readyUpdate is not null)
            {
                if (requested) RestartForUpdate();
                return;
            }
            // Redirects are not followed, so a redirect reply fails as a non-success status.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(90) };
            var manifest = await http.GetByteArrayAsync(Program.Origin + "/downloads/latest.json");
            // Manifests over 20,000 bytes are rejected before parsing.
            if (manifest.Length > 20_000) throw new InvalidDataException();
            var release = UpdateVerifier.Verify(manifest);
            var current = Assembly.GetExecutingAssembly().GetName().Version!;
            if (Version.Parse(release.Version) <= current)
            {
                if (requested) status.Text = "Your Windows app is up to date. Web features update automatically on refresh.";
                return;
            }
            var folder = Path.Combine(Program.DataDir, "updates");
            Directory.CreateDirectory(folder);
            var file = Path.Combine(folder, "SelveTo-new.exe");
            // Reading only the headers first lets the declared length be checked before the body
            // is read.
            using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // A missing Content-Length header gives null, which never equals Bytes, so the
            // download is refused.
            if (response.Content.Headers.ContentLength != release.Bytes) throw new InvalidDataException();
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var target = File.Create(file))
            {
                var buffer = new byte[64 * 1024];
                long total = 0;
                int n;
                while ((n = await source.ReadAsync(buffer)) > 0)
                {
                    total += n;
                    // Stops as soon as the body runs past the signed size, so nothing beyond that
                    // size is written.
                    if (total > release.Bytes) throw new InvalidDataException();
                    await target.WriteAsync(buffer.AsMemory(0, n));
                }
            }
            // The written file's exact length and hash are checked, so a body that is too short
            // fails here.
            if (!UpdateVerifier.CheckFile(file, release)) throw new CryptographicException();
            // Saving the manifest beside the file lets the update-mode process verify both again
            // before copying.
            await File.WriteAllBytesAsync(Path.Combine(folder, "manifest.json"), manifest);
            readyUpdate = file;
            status.Text = "Update ready. Choose Check for updates to restart when your work is saved.";
            if (requested) RestartForUpdate();
        }
        catch (Exception) { if (requested) status.Text = "Could not verify updates. Your current version remains available."; }
        finally { checking = false; }
    }

    private void RestartForUpdate()
    {
        if (readyUpdate is null) return;
        // Any answer but Yes leaves the update pending for the next button press.
        if (MessageBox.Show("Save your work first. Restart SelveTo to install its verified update?", "SelveTo update", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        var updater = Path.Combine(Program.DataDir, "updates", "SelveTo-updater.exe");
        // A copy is started instead of this executable, because update mode overwrites the
        // installed executable, which may be the one running now.
        File.Copy(Environment.ProcessPath!, updater, true);
        Process.Start(new ProcessStartInfo(updater)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--apply-update", Environment.ProcessId.ToString() }
        });
        // Closing the form ends Application.Run, so this process exits; the updater waits for that
        // exit before replacing the file.
        Close();
    }
}
