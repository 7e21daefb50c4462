/*
 * Drives a real MainWindow on the shared UI thread through Support.Show, with the WebView2 stub
 * standing in for the browser and, for the update tests, a local workspace server started by
 * Serve. Each test polls with Until on the status label text or the page address rather than
 * waiting a fixed time. The static constructor points XDG_DATA_HOME at one fresh temp folder
 * before Program.DataDir is first read, so every test in the class shares that data folder, and
 * the update tests empty its updates folder first.
 */
using static SelveTo.Tests.Support;

namespace SelveTo.Tests;

public class MainWindowTests
{
    // Program.DataDir is set once per process from Mono's LocalApplicationData, on first use.
    static MainWindowTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());

    /// <summary>
    /// Where the launch check stages manifest.json and SelveTo-new.exe; it is found under the
    /// shared data folder, so it is the same folder for both update tests.
    /// </summary>
    static string Updates => Path.Combine(Program.DataDir, "updates");

    [Fact]
    public void OpensTheWorkspaceGoesHomeAndBackAndKeepsOtherAddressesOut() => Show(async (web, status) =>
    {
        // The first load is done once Source is set and the status has left its connecting text.
        await Until(() => web.Source is not null && status.Text != "Connecting securely…");
        Assert.Equal(new Uri(Program.Origin), web.Source);
        // As the waits show, the second toolbar item leads to /app and the first leads back to
        // Program.Origin.
        status.Owner.Items[1].PerformClick();
        await Until(() => web.Source!.AbsolutePath == "/app");
        status.Owner.Items[0].PerformClick();
        await Until(() => web.Source == new Uri(Program.Origin));
        var core = web.CoreWebView2!;
        // A refused https address goes to the system browser, which Mono cannot open; either way
        // the load ends here.
        await Task.WhenAny(core.Load("https://elsewhere.example/", true));
        // Plain http to the workspace host is refused, so Source stays at the origin.
        await core.Load("http://workspace.example/app", true);
        Assert.Equal(new Uri(Program.Origin), web.Source);
        // A login host on another domain is let through and becomes the shown address.
        await core.Load("https://login.xero.com/", true);
        Assert.Equal("login.xero.com", web.Source!.Host);
    });

    [Fact]
    public void LaunchCheckDownloadsANewerVerifiedBuild()
    {
        // Starts from no updates folder so the files asserted below can only come from this run.
        if (Directory.Exists(Updates)) Directory.Delete(Updates, true);
        using (Serve("1.0.1"))
            Show((_, status) => Until(() => status.Text.StartsWith("Update ready")));
        // Serve offers the test's own build as version 1.0.1, so the staged download must equal it
        // byte for byte.
        Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(Path.Combine(Updates, "SelveTo-new.exe")));
        Assert.True(File.Exists(Path.Combine(Updates, "manifest.json")));
    }

    [Fact]
    public void CheckForTheSameVersionDownloadsNothing()
    {
        if (Directory.Exists(Updates)) Directory.Delete(Updates, true);
        using (Serve("1.0.0"))
            Show(async (web, status) =>
            {
                await Until(() => status.Text.StartsWith("Connected"));
                var check = status.Owner.Items[4];
                // Clicks wait out the launch check, which ignores clicks while it runs.
                await Until(() => { check.PerformClick(); return status.Text.StartsWith("Your Windows app is up to date"); });
            });
        // Passes when the updates folder is absent or empty, since a same-version check should
        // stage nothing.
        Assert.False(Directory.Exists(Updates) && Directory.EnumerateFileSystemEntries(Updates).Any());
    }
}
