/*
 * Accepts update metadata only when it is signed by the key embedded in the executable, then
 * checks downloaded files against it. Verify turns a JSON envelope into a Release, and CheckFile
 * compares a file's size and SHA-256 hash with that Release.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelveTo;

record Release(string Version, string Url, string Sha256, long Bytes);

static class UpdateVerifier
{
    internal static Release Verify(byte[] envelope)
    {
        using var document = JsonDocument.Parse(envelope);
        // Missing properties or bad base64 throw, and callers treat that as a rejected update.
        byte[] payloadBytes = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!);
        byte[] signature = Convert.FromBase64String(document.RootElement.GetProperty("signature").GetString()!);
        using var pem = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelveTo.update-public.pem")!;
        using var reader = new StreamReader(pem);
        using var key = RSA.Create();
        key.ImportFromPem(reader.ReadToEnd());
        // The RSA-PSS signature with SHA-256 covers the raw payload bytes, and the payload is
        // deserialized only after it passes.
        if (!key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Update signature rejected");
        var release = JsonSerializer.Deserialize<Release>(payloadBytes, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        var uri = new Uri(release.Url);
        // Even a signed payload must point to an https /downloads/ path on the app host and
        // declare between 10,000 and 200,000,000 bytes.
        if (uri.Scheme != "https" || uri.Host != "workspace.example" || !uri.AbsolutePath.StartsWith("/downloads/") ||
            release.Bytes < 10_000 || release.Bytes > 200_000_000 || !Regex.IsMatch(release.Sha256, "^[a-f0-9]{64}$") ||
            !Version.TryParse(release.Version, out _)) throw new CryptographicException("Update metadata rejected");
        return release;
    }

    internal static bool CheckFile(string path, Release release)
    {
        // Checking the size first skips hashing a file of the wrong length.
        if (!File.Exists(path) || new FileInfo(path).Length != release.Bytes) return false;
        using var stream = File.OpenRead(path);
        // ToHexString gives uppercase hex, so the comparison ignores case.
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
