// Stand-in for the WebView2 control and its Edge runtime (a renderer that exists only on Windows),
// with only the members that MainWindow uses. It loads each address with HttpClient and shows the
// address and the answer as text; it runs no page scripts, so PermissionRequested,
// NewWindowRequested and ProcessFailed are never raised.
using System.Net.Http;
using Microsoft.Web.WebView2.Core;
#pragma warning disable CS0067

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : TextBox
    {
        internal readonly Stack<Uri> History = new();

        public WebView2()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Both;
        }

#nullable disable
        public CoreWebView2 CoreWebView2 { get; private set; }
#nullable restore
        public Uri? Source { get; internal set; }
        public bool CanGoBack => History.Count > 0;

        /// <summary>
        /// The environment argument is ignored in this stub, while WebView2 uses it for the runtime
        /// and data folder; here it only creates CoreWebView2 once.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void GoBack() => _ = CoreWebView2?.Load(History.Pop().ToString(), false);

        public void Reload() => _ = CoreWebView2?.Load(Source?.ToString() ?? "about:blank", false);
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception;

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Setting these changes nothing in this stub, whereas WebView2 switches the named features on
    /// or off.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
    {
        public string Uri { get; } = uri;
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess) : EventArgs
    {
        public bool IsSuccess { get; } = isSuccess;
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs;

    public class CoreWebView2(WinForms.WebView2 view)
    {
        private static readonly HttpClient http = new();

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs>? PermissionRequested;
        /// <summary>
        /// Never raised in this stub: a certificate failure makes HttpClient throw and the load
        /// ends as failed, unlike WebView2.
        /// </summary>
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs>? ServerCertificateErrorDetected;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

        public void Navigate(string uri) => _ = Load(uri, true);

        internal async Task Load(string uri, bool keepHistory)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            bool success;
            string answer;
            try
            {
                using var response = await http.GetAsync(uri);
                success = response.IsSuccessStatusCode;
                answer = (int)response.StatusCode + " " + response.ReasonPhrase + "\r\n\r\n" + await response.Content.ReadAsStringAsync();
            }
            catch (Exception e) { success = false; answer = e.Message; }
            if (keepHistory && view.Source is not null) view.History.Push(view.Source);
            view.Source = new Uri(uri);
            view.Text = uri + "\r\n\r\n" + answer;
            NavigationCompleted?.Invoke(this, new(success));
        }
    }
}
