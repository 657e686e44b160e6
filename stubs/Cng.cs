// Stands in for Windows CNG key storage (CngKey, CngProvider, ECDsaCng), which Mono lacks:
// only the members Online.cs calls. Each key is a P-256 private key (PKCS#8 DER) in a file named
// after the key under LocalApplicationData/lorneNix; signing is BouncyCastle's ECDSA. Only the
// software provider exists here; the platform chip's provider refuses as on a PC without one.
using System.Security.Cryptography;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace lorneNix
{
    internal sealed class CngProvider
    {
        public CngProvider(string name) { Provider = name; }
        public string Provider { get; }
        public static CngProvider MicrosoftSoftwareKeyStorageProvider { get; } = new("Microsoft Software Key Storage Provider");
    }
    internal sealed class CngAlgorithm { public static CngAlgorithm ECDsaP256 { get; } = new(); }
    internal enum CngExportPolicies { None = 0 }
    internal sealed class CngKeyCreationParameters
    {
        public CngExportPolicies ExportPolicy { get; set; }
        public CngProvider Provider { get; set; }
    }
    internal enum DSASignatureFormat { Rfc3279DerSequence = 1 }
    internal sealed class CngKey : IDisposable
    {
        private CngKey(string name, ECPrivateKeyParameters key) { KeyName = name; Key = key; }
        public string KeyName { get; }
        internal ECPrivateKeyParameters Key { get; }

        public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters)
        {
            var path = PathOf(name, parameters.Provider);
            var gen = new ECKeyPairGenerator("EC");
            gen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, new SecureRandom()));
            var key = (ECPrivateKeyParameters)gen.GenerateKeyPair().Private;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            try
            {
                // CreateNew: a name already taken is refused, as the key store does.
                using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
                var der = PrivateKeyInfoFactory.CreatePrivateKeyInfo(key).GetDerEncoded();
                file.Write(der, 0, der.Length);
            }
            catch (IOException e) { throw new CryptographicException("The key " + name + " could not be created: " + e.Message); }
            return new CngKey(name, key);
        }

        public static bool Exists(string name, CngProvider provider) => File.Exists(PathOf(name, provider));

        public static CngKey Open(string name, CngProvider provider)
        {
            var path = PathOf(name, provider);
            if (!File.Exists(path)) throw new CryptographicException("The key " + name + " does not exist.");
            return new CngKey(name, (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(path)));
        }

        public void Delete()
        {
            File.Delete(PathOf(KeyName, CngProvider.MicrosoftSoftwareKeyStorageProvider));
            Dispose();
        }

        public void Dispose() { }

        // One file per key name; a provider other than the software one does not exist here.
        private static string PathOf(string name, CngProvider provider)
        {
            if (provider.Provider != CngProvider.MicrosoftSoftwareKeyStorageProvider.Provider)
                throw new CryptographicException("The provider " + provider.Provider + " is not available.");
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "lorneNix", name);
        }
    }
    internal sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey _key;
        public ECDsaCng(CngKey key) { _key = key; }

        public byte[] ExportSubjectPublicKeyInfo()
        {
            var d = _key.Key;
            var q = d.Parameters.G.Multiply(d.D).Normalize();
            return SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(new ECPublicKeyParameters("EC", q, d.PublicKeyParamSet)).GetDerEncoded();
        }

        // The signature as a DER SEQUENCE of r and s (RFC 3279), BouncyCastle's own form.
        public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
        {
            var signer = SignerUtilities.GetSigner(hash.Name + "withECDSA");
            signer.Init(true, _key.Key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public void Dispose() { }
    }
}
