using System.Security.Cryptography;

namespace MarkdownReader;

internal static partial class Edition
{
    /// <summary>
    /// The license file is sealed with AES-GCM under a random key kept in a private file (0600)
    /// of this user's; the key is made on first use. A file sealed under another key, or changed,
    /// fails to open.
    /// </summary>
    internal sealed class KeyFileProtector(string keyPath) : IDataProtector
    {
        private const int NonceSize = 12, TagSize = 16;

        private byte[] Key()
        {
            if (File.Exists(keyPath) && File.ReadAllBytes(keyPath) is { Length: 32 } key) return key;
            key = RandomNumberGenerator.GetBytes(32);
            Xdg.WritePrivateFile(keyPath, key);
            return key;
        }

        public byte[] Protect(byte[] data)
        {
            var sealedData = new byte[NonceSize + TagSize + data.Length];
            var nonce = sealedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(Key(), TagSize);
            aes.Encrypt(nonce, data, sealedData.AsSpan(NonceSize + TagSize), sealedData.AsSpan(NonceSize, TagSize));
            return sealedData;
        }

        public byte[] Unprotect(byte[] data)
        {
            if (data.Length < NonceSize + TagSize) throw new CryptographicException("The protected data is too short.");
            var plain = new byte[data.Length - NonceSize - TagSize];
            using var aes = new AesGcm(Key(), TagSize);
            aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
            return plain;
        }
    }
}
