/*
 * Creates 3072-bit RSA key pairs, signs data with RSA-PSS over SHA-256, and checks a signature
 * against a list of trusted public keys, each stored as a base64 modulus and exponent under an id.
 * PublicKeyOf turns a key into the TrustedKey form that VerifyAny reads back, so a key from
 * CreateKey can sign data and then be listed as trusted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;

namespace Launcher.Engine.Signing
{
    /// <summary>
    /// Serialized form of one trusted public key; modulus and exponent hold the base64 of the
    /// big-endian byte arrays that RSAParameters uses.
    /// </summary>
    [DataContract]
    public sealed class TrustedKey
    {
        [DataMember(Name = "id", Order = 1)] public string Id;
        [DataMember(Name = "modulus", Order = 2)] public string ModulusB64;
        [DataMember(Name = "exponent", Order = 3)] public string ExponentB64;
    }

    public static class ReleaseSigner
    {
        public static RSACng CreateKey()
        {
            RSAParameters p;
            // With PersistKeyInCsp false the generated key is not kept in a CSP key container; the
            // provider is disposed once its parameters, private part included, are copied into the
            // RSACng.
            using (RSA tmp = new RSACryptoServiceProvider(3072) { PersistKeyInCsp = false })
                p = tmp.ExportParameters(true);
            RSACng cng = new RSACng();
            cng.ImportParameters(p);
            return cng;    // the CALLER must dispose this
        }

        public static byte[] Sign(byte[] data, RSA privateKey)
        {
            // VerifyAny checks with the same SHA-256 and PSS pair, so changing either here stops
            // existing trusted keys from verifying new signatures.
            return privateKey.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
        }

        // Returns the id of the key that verified, or null — the caller learns WHICH
        // key matched.
        public static string VerifyAny(byte[] data, byte[] signature, IEnumerable<TrustedKey> keys)
        {
            // Keys are tried in enumeration order and the first that verifies wins; an empty list
            // yields null.
            foreach (TrustedKey entry in keys)
            {
                using (RSACng rsa = new RSACng())
                {
                    rsa.ImportParameters(new RSAParameters
                    {
                        Modulus = Convert.FromBase64String(entry.ModulusB64),
                        Exponent = Convert.FromBase64String(entry.ExponentB64),
                    });
                    // Only VerifyData sits in the try, so a bad base64 string or a failed import
                    // above still throws out of the loop.
                    try
                    {
                        if (rsa.VerifyData(data, signature, HashAlgorithmName.SHA256,
                                           RSASignaturePadding.Pss))
                            return entry.Id;
                    }
                    catch (CryptographicException) { }
                }
            }
            return null;
        }

        public static TrustedKey PublicKeyOf(RSA key, string id)
        {
            // Passing false exports only the public half, so the returned TrustedKey carries no
            // private material.
            RSAParameters p = key.ExportParameters(false);
            return new TrustedKey
            {
                Id = id,
                ModulusB64 = Convert.ToBase64String(p.Modulus),
                ExponentB64 = Convert.ToBase64String(p.Exponent),
            };
        }
    }
}
