using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SelveTo.Tests;

static class Support
{
    internal static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
    internal static readonly string Exe = typeof(MainWindow).Assembly.Location;

    internal static string Temp()
    {
        var path = Path.Combine(Path.GetTempPath(), "selveto-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string Payload(string url, long bytes, string sha256 = "") =>
        JsonSerializer.Serialize(new { version = "1.0.1", url, sha256 = sha256.PadRight(64, 'a'), bytes });

    /// <summary>
    /// The manifest envelope for payload, signed as the publisher signs it; signed names other
    /// bytes to sign, for a payload changed after signing.
    /// </summary>
    internal static byte[] Envelope(string payload, string? signed = null)
    {
        var key = (AsymmetricKeyParameter)new PemReader(File.OpenText(Path.Combine(Stubs, "update-private.pem"))).ReadObject();
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
        signer.Init(true, key);
        var bytes = Encoding.UTF8.GetBytes(signed ?? payload);
        signer.BlockUpdate(bytes, 0, bytes.Length);
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)),
            signature = Convert.ToBase64String(signer.GenerateSignature())
        });
    }

    /// <summary>
    /// Runs SelveTo.exe with mono and the data folder under dataHome, then, once it has exited and
    /// until holds, ends whatever it started from there.
    /// </summary>
    internal static int Mono(string dataHome, string exe, string arguments = "", Func<bool>? until = null)
    {
        var start = new ProcessStartInfo("mono", $"{exe} {arguments}") { UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        using var process = Process.Start(start)!;
        bool exited = process.WaitForExit(60_000) && (until is null || SpinWait.SpinUntil(until, 60_000));
        Process.Start("pkill", $"-f {dataHome}")!.WaitForExit();
        Assert.True(exited);
        return process.ExitCode;
    }

    /// <summary>
    /// Serves exe as the given version through the workspace stand-in until disposed.
    /// </summary>
    internal static IDisposable Serve(string version)
    {
        var server = Process.Start(new ProcessStartInfo("python3", $"{Stubs}/workspace.py {Exe} {version}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Assert.StartsWith("serving", server.StandardOutput.ReadLine());
        return new Stop(server);
    }

    sealed class Stop(Process server) : IDisposable
    {
        public void Dispose()
        {
            server.Kill();
            server.WaitForExit();
        }
    }

    /// <summary>
    /// The one UI thread of the test process: Mono's Windows Forms posts awaits back to the first
    /// thread that ran a message loop.
    /// </summary>
    static readonly Control UiThread = StartUiThread();

    static Control StartUiThread()
    {
        var ready = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            control.CreateControl();
            ready.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    }

    /// <summary>
    /// Shows a MainWindow on the UI thread, runs test in it once shown, then closes it.
    /// </summary>
    internal static void Show(Func<WebView2, ToolStripLabel, Task> test)
    {
        var done = new TaskCompletionSource<bool>();
        UiThread.BeginInvoke(() =>
        {
            try
            {
                var window = new MainWindow();
                window.Shown += async (_, _) =>
                {
                    try
                    {
                        await test(window.Controls.OfType<WebView2>().Single(), window.Controls.OfType<ToolStrip>().Single().Items.OfType<ToolStripLabel>().Last());
                        done.SetResult(true);
                    }
                    catch (Exception e) { done.SetException(e); }
                    window.Close();
                };
                window.Show();
            }
            catch (Exception e) { done.SetException(e); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    internal static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.Now.AddSeconds(60); !condition(); await Task.Delay(100))
            if (DateTime.Now > deadline) throw new TimeoutException();
    }
}
