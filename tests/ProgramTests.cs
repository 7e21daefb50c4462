/*
 * Runs the built SelveTo.exe under mono as a separate process with its own XDG_DATA_HOME and
 * checks its exit code and the files it leaves behind. It covers manifest verification from the
 * command line, installing on first start, and applying a staged update. Manifests are made with
 * Support.Envelope, signed with the same private key the exe's public key verifies.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using static SelveTo.Tests.Support;

namespace SelveTo.Tests;

public class ProgramTests
{
    [Fact]
    public void VerifyManifestPassesOnlyTheSignedPayload()
    {
        var folder = Temp();
        var good = Payload("https://workspace.example/downloads/SelveTo.exe", 50_000);
        File.WriteAllBytes(Path.Combine(folder, "good.json"), Envelope(good));
        // This payload says 60000 bytes but carries the signature made over the 50000 one, so only
        // the signature check can tell the two apart.
        File.WriteAllBytes(Path.Combine(folder, "changed.json"), Envelope(good.Replace("50000", "60000"), signed: good));
        Assert.Equal(0, Mono(folder, Exe, $"--verify-manifest {folder}/good.json"));
        // Exit code 0 means verified; 2 is what the altered payload gives.
        Assert.Equal(2, Mono(folder, Exe, $"--verify-manifest {folder}/changed.json"));
    }

    [Fact]
    public void FirstStartInstallsIntoTheUserAccount()
    {
        var copy = Path.Combine(Temp(), "SelveTo.exe");
        File.Copy(Exe, copy);
        var dataHome = Temp();
        // With the data folder at dataHome, the first run copies itself to
        // Programs/SelveTo/SelveTo.exe there and exits with 0.
        Assert.Equal(0, Mono(dataHome, copy));
        Assert.Equal(File.ReadAllBytes(copy), File.ReadAllBytes(Path.Combine(dataHome, "Programs", "SelveTo", "SelveTo.exe")));
    }

    [Fact]
    public void ApplyUpdateReplacesTheInstalledExeOnlyWithTheVerifiedDownload()
    {
        var dataHome = Temp();
        var updates = Directory.CreateDirectory(Path.Combine(dataHome, "SelveTo", "updates")).FullName;
        var installed = Path.Combine(Directory.CreateDirectory(Path.Combine(dataHome, "Programs", "SelveTo")).FullName, "SelveTo.exe");
        File.Copy(Exe, installed);
        var download = File.ReadAllBytes(Exe);
        // Lowercase hex without BitConverter's dashes, 64 characters, so Payload's padding to 64
        // with 'a' leaves it unchanged.
        var sha256 = BitConverter.ToString(SHA256.Create().ComputeHash(download)).Replace("-", "").ToLowerInvariant();
        File.WriteAllBytes(Path.Combine(updates, "manifest.json"), Envelope(Payload("https://workspace.example/downloads/SelveTo-1.0.1.exe", download.Length, sha256)));
        // An already exited process gives a PID to pass to --apply-update, so there is no running
        // process to wait for.
        var exited = Process.Start("true")!;
        exited.WaitForExit();

        // Reversed bytes keep the length but change the hash, so this download fails the manifest
        // check.
        File.WriteAllBytes(Path.Combine(updates, "SelveTo-new.exe"), [.. download.Reverse()]);
        // A refused download keeps the installed exe, says so, and once answered opens it again.
        using (Process.Start("timeout", "60 xdotool search --sync --name ^SelveTo$ key Return"))
            Mono(dataHome, Exe, $"--apply-update {exited.Id}", () => Directory.Exists(Path.Combine(dataHome, "SelveTo", "Browser")));
        Assert.Equal(download, File.ReadAllBytes(installed));

        // Overwrites the installed exe so a successful replacement is visible in the assert below.
        File.WriteAllText(installed, "old");
        File.WriteAllBytes(Path.Combine(updates, "SelveTo-new.exe"), download);
        // sleep 2 gives a PID that is still running for about two seconds.
        Mono(dataHome, Exe, $"--apply-update {Process.Start("sleep", "2")!.Id}");
        Assert.Equal(download, File.ReadAllBytes(installed));
    }
}
