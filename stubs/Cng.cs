// SKELETON of the CNG stand-in (issue 7).
using System.Security.Cryptography;

namespace lorneNix
{
    internal sealed class CngProvider
    {
        public CngProvider(string name) { Provider = name; }
        public string Provider { get; }
        public static CngProvider MicrosoftSoftwareKeyStorageProvider { get; } = new("Microsoft Software Key Storage Provider");
    }
    internal sealed class CngAlgorithm { public static CngAlgorithm ECDsaP256 { get; } = new(); }
    [Flags] internal enum CngExportPolicies { None = 0 }
    internal sealed class CngKeyCreationParameters
    {
        public CngExportPolicies ExportPolicy { get; set; }
        public CngProvider Provider { get; set; }
    }
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
    internal sealed class CngKey : IDisposable
    {
        public static CngKey Create(CngAlgorithm algorithm, string name, CngKeyCreationParameters parameters) => throw new NotImplementedException();
        public static bool Exists(string name, CngProvider provider) => false;
        public static CngKey Open(string name, CngProvider provider) => throw new NotImplementedException();
        public string KeyName { get; }
        public void Delete() { }
        public void Dispose() { }
    }
    internal sealed class ECDsaCng : IDisposable
    {
        public ECDsaCng(CngKey key) { }
        public byte[] ExportSubjectPublicKeyInfo() => throw new NotImplementedException();
        public byte[] SignData(byte[] data, HashAlgorithmName hash, DSASignatureFormat format) => throw new NotImplementedException();
        public void Dispose() { }
    }
}
