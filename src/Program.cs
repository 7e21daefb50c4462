using System.Diagnostics;
using System.Security.Cryptography;

namespace SelveTo;

static class Program
{
    internal static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SelveTo");
    internal static readonly string InstalledExe = Path.Combine(InstallDir, "SelveTo.exe");
    internal static readonly string DataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelveTo");
    internal const string Origin = "https://workspace.example";

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The updater and verify modes return before DataDir creation and the install check, so
        // the copied updater never tries to install itself.
        if (args.Length == 2 && args[0] == "--apply-update")
        {
            ApplyUpdate(args[1]);
            return;
        }
        if (args.Length == 2 && args[0] == "--verify-manifest")
        {
            // Exit code 0 means the manifest passed signature and metadata checks; any exception
            // gives 2.
            try { UpdateVerifier.Verify(File.ReadAllBytes(args[1])); Environment.Exit(0); }
            catch { Environment.Exit(2); }
            return;
        }
        Directory.CreateDirectory(DataDir);

        var running = Path.GetFullPath(Environment.ProcessPath!);
        // Running from anywhere but InstalledExe copies this exe there and launches that copy;
        // --portable skips this and runs in place.
        if (!string.Equals(running, InstalledExe, StringComparison.OrdinalIgnoreCase) && !args.Contains("--portable"))
        {
            try
            {
                Directory.CreateDirectory(InstallDir);
                File.Copy(Environment.ProcessPath!, InstalledExe, true);
                CreateShortcut();
                Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true });
            }
            catch
            {
                MessageBox.Show("SelveTo could not install in your Windows account. It will open in portable mode.", "SelveTo");
                // Any install failure, including the shortcut, falls back to running from the
                // current location.
                Application.Run(new MainWindow());
            }
            return;
        }

        Application.Run(new MainWindow());
    }

    static void CreateShortcut()
    {
        // When WScript.Shell is not registered, or there is no COM at all (Mono throws
        // NotImplementedException), no Start menu shortcut is made and the install still goes ahead.
        Type? type;
        try { type = Type.GetTypeFromProgID("WScript.Shell"); } catch (NotImplementedException) { return; }
        if (type is null) return;
        dynamic shell = Activator.CreateInstance(type)!;
        string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SelveTo.lnk");
        dynamic entry = shell.CreateShortcut(link);
        entry.TargetPath = InstalledExe;
        entry.WorkingDirectory = InstallDir;
        entry.IconLocation = InstalledExe;
        entry.Description = "SelveTo billing workspace";
        entry.Save();
    }

    static void ApplyUpdate(string parent)
    {
        try
        {
            if (!int.TryParse(parent, out int id)) return;
            // Waits up to 60 seconds for the old process to exit so its exe can be overwritten; an
            // id that no longer exists counts as already exited. The id is looked up every 100 ms,
            // since Mono's WaitForExit does not wait for a process that is not its child.
            try
            {
                for (int waited = 0; waited < 60_000; waited += 100, Thread.Sleep(100)) Process.GetProcessById(id).Dispose();
                return;
            }
            catch (ArgumentException) { }
            var incoming = Path.Combine(DataDir, "updates", "SelveTo-new.exe");
            var manifest = Path.Combine(DataDir, "updates", "manifest.json");
            // The manifest is verified again here, and the file is checked against it, before
            // anything replaces InstalledExe.
            var release = UpdateVerifier.Verify(File.ReadAllBytes(manifest));
            if (!UpdateVerifier.CheckFile(incoming, release)) throw new CryptographicException();
            Directory.CreateDirectory(InstallDir);
            File.Copy(incoming, InstalledExe, true);
        }
        catch
        {
            MessageBox.Show("SelveTo could not install its update. Your current version will open.", "SelveTo");
        }
        Process.Start(new ProcessStartInfo(InstalledExe) { UseShellExecute = true });
    }
}
