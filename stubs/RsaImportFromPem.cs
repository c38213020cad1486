// Stand-in for RSA.ImportFromPem, which net48 lacks: it reads a "PUBLIC KEY" PEM through
// BouncyCastle's PemReader and imports the modulus and exponent.
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal static class RsaImportFromPemExtensions
{
    extension(RSA rsa)
    {
        public void ImportFromPem(string input)
        {
            using var reader = new IO.StringReader(input);
            if (new PemReader(reader).ReadObject() is not RsaKeyParameters key)
                throw new CryptographicException("No RSA public key in the PEM text.");
            rsa.ImportParameters(DotNetUtilities.ToRSAParameters(key));
        }
    }
}
