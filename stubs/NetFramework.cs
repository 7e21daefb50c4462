// Stand-in for what net48 and Mono lack beyond Polyfill: Environment.ProcessPath as the running
// exe, and RSA with PSS verification and ImportFromPem, done by BouncyCastle.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace SelveTo;

static class NetFramework
{
    extension(Environment)
    {
        /// <summary>
        /// The running exe; under Mono the process itself is the runtime, not SelveTo.exe, which is
        /// the entry assembly when there is one.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location ?? Process.GetCurrentProcess().MainModule?.FileName;
    }

    /// <summary>
    /// Makes RSA.Create() give PssRsa, since net48's RSACryptoServiceProvider refuses PSS.
    /// </summary>
    [ModuleInitializer]
    internal static void Register() => CryptoConfig.AddAlgorithm(typeof(PssRsa), "RSA", "System.Security.Cryptography.RSA");

    internal static void ImportFromPem(this RSA rsa, string pem) =>
        rsa.ImportParameters(DotNetUtilities.ToRSAParameters((RsaKeyParameters)new PemReader(new StringReader(pem)).ReadObject()));
}

/// <summary>
/// A public RSA key that verifies RSA-PSS SHA-256 signatures (salt 32, MGF1 SHA-256).
/// </summary>
public sealed class PssRsa : RSA
{
    private RsaKeyParameters? key;

    public override RSAParameters ExportParameters(bool includePrivateParameters) => throw new NotSupportedException();

    public override void ImportParameters(RSAParameters parameters) =>
        key = new RsaKeyParameters(false, new(1, parameters.Modulus), new(1, parameters.Exponent));

    public override bool VerifyData(byte[] data, int offset, int count, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pss) throw new NotSupportedException();
        var signer = new PssSigner(new RsaEngine(), new Sha256Digest(), 32);
        signer.Init(false, key);
        signer.BlockUpdate(data, offset, count);
        return signer.VerifySignature(signature);
    }
}
