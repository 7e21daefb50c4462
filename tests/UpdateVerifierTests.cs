/*
 * Calls UpdateVerifier directly. Verify must accept the signed reference payload and throw
 * CryptographicException once one signed field is out of range, and CheckFile must refuse a file
 * whose length or hash differs from the release.
 */
using static SelveTo.Tests.Support;

namespace SelveTo.Tests;

public class UpdateVerifierTests
{
    [Theory]
    [InlineData("http://workspace.example/downloads/SelveTo.exe", 50_000)]
    [InlineData("https://elsewhere.example/downloads/SelveTo.exe", 50_000)]
    [InlineData("https://workspace.example/SelveTo.exe", 50_000)]
    [InlineData("https://workspace.example/downloads/SelveTo.exe", 9_999)]
    [InlineData("https://workspace.example/downloads/SelveTo.exe", 200_000_001)]
    public void RejectsSignedMetadataOutOfRange(string url, long bytes)
    {
        // The valid payload goes first, so a throw below comes from the changed field and not from
        // signing.
        UpdateVerifier.Verify(Envelope(Payload("https://workspace.example/downloads/SelveTo.exe", 50_000)));
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => UpdateVerifier.Verify(Envelope(Payload(url, bytes))));
    }

    [Fact]
    public void CheckFileRefusesTheWrongLengthOrHash()
    {
        var file = Path.Combine(Temp(), "SelveTo-new.exe");
        File.WriteAllBytes(file, new byte[20_000]);
        var hash = "c6d1b4ee8ff3d1b1a03d0e1d4f3c9a8b6a2b1d1c6e2c0e5a1c6b8f4e0d2a9f7e";
        // The file has 20,000 bytes, so 20,001 fails on length alone.
        Assert.False(UpdateVerifier.CheckFile(file, new Release("1.0.1", "", hash, 20_001)));
        // The length now matches, so only the fixed hash, which is not taken from the file's
        // bytes, can make this false.
        Assert.False(UpdateVerifier.CheckFile(file, new Release("1.0.1", "", hash, 20_000)));
    }
}
