// Stand-in for the framework's RSACng under Mono, built in only off Windows (Launcher.csproj):
// Mono's RSACng throws NotImplementedException and Mono's RSA has no PSS padding. It carries
// only what ReleaseSigner uses: RSASSA-PSS over SHA-256 with MGF1(SHA-256) and a 32-byte salt,
// as Windows' RSACng makes and checks it, done by BouncyCastle.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;

namespace System.Security.Cryptography
{
    public sealed class RSACng : RSA
    {
        private RSAParameters key;

        public override void ImportParameters(RSAParameters parameters)
        {
            key = parameters;
        }

        public override RSAParameters ExportParameters(bool includePrivateParameters)
        {
            if (includePrivateParameters) return key;
            return new RSAParameters { Modulus = key.Modulus, Exponent = key.Exponent };
        }

        // The base SignData(byte[], HashAlgorithmName, RSASignaturePadding) routes here.
        public override byte[] SignData(byte[] data, int offset, int count,
                                        HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            Check(hashAlgorithm, padding);
            if (key.D == null) throw new CryptographicException("The key has no private part.");
            PssSigner signer = NewSigner();
            signer.Init(true, new RsaPrivateCrtKeyParameters(Big(key.Modulus), Big(key.Exponent),
                Big(key.D), Big(key.P), Big(key.Q), Big(key.DP), Big(key.DQ), Big(key.InverseQ)));
            signer.BlockUpdate(data, offset, count);
            return signer.GenerateSignature();
        }

        // The base VerifyData(byte[], byte[], HashAlgorithmName, RSASignaturePadding) routes here.
        public override bool VerifyData(byte[] data, int offset, int count, byte[] signature,
                                        HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            Check(hashAlgorithm, padding);
            PssSigner signer = NewSigner();
            signer.Init(false, new RsaKeyParameters(false, Big(key.Modulus), Big(key.Exponent)));
            signer.BlockUpdate(data, offset, count);
            // A signature not below the modulus makes BouncyCastle throw; it is simply not valid.
            try { return signer.VerifySignature(signature); }
            catch (CryptoException) { return false; }
        }

        protected override void Dispose(bool disposing)
        {
            key = default(RSAParameters);
            base.Dispose(disposing);
        }

        private static void Check(HashAlgorithmName hashAlgorithm, RSASignaturePadding padding)
        {
            if (hashAlgorithm != HashAlgorithmName.SHA256 || padding != RSASignaturePadding.Pss)
                throw new CryptographicException("Only SHA-256 with PSS is supported here.");
        }

        // Salt length = hash length (32), and MGF1 uses the same SHA-256, as Windows does.
        private static PssSigner NewSigner()
        {
            return new PssSigner(new RsaBlindedEngine(), new Sha256Digest(), 32);
        }

        // RSAParameters hold unsigned big-endian bytes.
        private static BigInteger Big(byte[] value)
        {
            return new BigInteger(1, value);
        }
    }
}
