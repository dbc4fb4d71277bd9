using System;
using System.Security.Cryptography;
using System.Text;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// Seals and opens the secrets file with AES-GCM under a 32-byte key that is kept apart from
    /// it, in a key item (a keychain, a keyring or a key file). The first seal makes the key. A
    /// subclass that keeps the key in more than one place overrides the reads and writes, and may
    /// offer a second key for a file the first one does not open.
    /// </summary>
    public abstract class KeychainSecretProtector
    {
        private const byte Version = 1;
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        private readonly ISecretKeyItem _item;
        private readonly byte[] _purpose;

        protected KeychainSecretProtector(ISecretKeyItem item, string purpose)
        {
            _item = item;
            // The purpose is sealed in with the data, so a file sealed for one use does not open
            // as another.
            _purpose = Encoding.UTF8.GetBytes(purpose);
        }

        /// <summary>Where the key is kept, in words for people.</summary>
        protected virtual string KeyStoreName => "Keychain";

        protected virtual byte[]? ReadKey() => _item.Get();

        protected virtual void WriteKey(byte[] key) => _item.Set(key);

        /// <summary>A second key to try when the current one does not open the file.</summary>
        protected virtual byte[]? FallbackKey() => null;

        /// <summary>The fallback key opened the file, so it is the key from now on.</summary>
        protected virtual void FallbackKeyOpened(byte[] key) { }

        public byte[] Protect(byte[] plain)
        {
            byte[]? key = Checked(ReadKey());
            if (key is null)
            {
                key = RandomNumberGenerator.GetBytes(KeySize);
                WriteKey(key);
            }

            // version, nonce, cipher text, tag
            var sealedData = new byte[1 + NonceSize + plain.Length + TagSize];
            sealedData[0] = Version;
            Span<byte> nonce = sealedData.AsSpan(1, NonceSize);
            RandomNumberGenerator.Fill(nonce);
            using var aes = new AesGcm(key, TagSize);
            aes.Encrypt(nonce, plain, sealedData.AsSpan(1 + NonceSize, plain.Length),
                sealedData.AsSpan(1 + NonceSize + plain.Length), _purpose);
            return sealedData;
        }

        /// <summary>
        /// Opens what <see cref="Protect"/> sealed. A key that does not open it throws
        /// CryptographicException; no new key is ever made here, because the old one would be lost.
        /// </summary>
        public byte[] Unprotect(byte[] sealedData)
        {
            if (sealedData.Length < 1 + NonceSize + TagSize || sealedData[0] != Version)
                throw new CryptographicException("the secrets file is damaged or of an unknown kind");

            byte[]? key = Checked(ReadKey());
            if (key is not null && TryOpen(key, sealedData) is { } plain)
                return plain;

            byte[]? fallback = Checked(FallbackKey());
            if (fallback is not null && TryOpen(fallback, sealedData) is { } opened)
            {
                FallbackKeyOpened(fallback);
                return opened;
            }

            throw new CryptographicException(key is null && fallback is null
                ? $"the {KeyStoreName} holds no key for the secrets file"
                : $"the key in the {KeyStoreName} does not open the secrets file");
        }

        private byte[]? TryOpen(byte[] key, byte[] sealedData)
        {
            int length = sealedData.Length - 1 - NonceSize - TagSize;
            var plain = new byte[length];
            using var aes = new AesGcm(key, TagSize);
            try
            {
                aes.Decrypt(sealedData.AsSpan(1, NonceSize), sealedData.AsSpan(1 + NonceSize, length),
                    sealedData.AsSpan(1 + NonceSize + length), plain, _purpose);
                return plain;
            }
            // AuthenticationTagMismatchException: another key, or the file was changed.
            catch (CryptographicException) { return null; }
        }

        private byte[]? Checked(byte[]? key) =>
            key is null || key.Length == KeySize
                ? key
                : throw new CryptographicException(
                    $"the key in the {KeyStoreName} is {key.Length} bytes instead of {KeySize}");
    }
}
