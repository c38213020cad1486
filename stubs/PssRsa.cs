// Stand-in for the RSA that RSA.Create() gives on .NET 8. On net48 and under Mono it gives
// RSACryptoServiceProvider, which refuses RSASignaturePadding.Pss. A module initializer makes
// RSA.Create() return this class, which verifies RSA-PSS signatures with SHA-256 (salt as long as
// the hash) through BouncyCastle's PssSigner.
using System.Runtime.CompilerServices;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography;

public sealed class PssRsa : RSA
{
    private RSAParameters? publicKey;

    [ModuleInitializer]
    internal static void Register() => CryptoConfig.AddAlgorithm(typeof(PssRsa), "RSA", "System.Security.Cryptography.RSA");

    public override RSAParameters ExportParameters(bool includePrivateParameters) =>
        !includePrivateParameters && publicKey is { } key ? key : throw new CryptographicException("Only an imported public key is held.");

    public override void ImportParameters(RSAParameters parameters)
    {
        publicKey = new RSAParameters { Modulus = parameters.Modulus, Exponent = parameters.Exponent };
        KeySizeValue = parameters.Modulus!.Length * 8;
    }

    protected override byte[] HashData(byte[] data, int offset, int count, HashAlgorithmName hashAlgorithm)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is supported.");
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(data, offset, count);
    }

    public override bool VerifyHash(byte[] hash, byte[] signature, HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pss)
            throw new CryptographicException("Only RSA-PSS with SHA-256 is supported.");
        var key = publicKey ?? throw new CryptographicException("No public key imported.");
        var signer = PssSigner.CreateRawSigner(new RsaEngine(), new Sha256Digest());
        signer.Init(false, new RsaKeyParameters(false, new BigInteger(1, key.Modulus), new BigInteger(1, key.Exponent)));
        signer.BlockUpdate(hash, 0, hash.Length);
        return signer.VerifySignature(signature);
    }
}
