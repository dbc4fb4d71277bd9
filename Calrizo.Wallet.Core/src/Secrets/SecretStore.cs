using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// The wallet's named secrets (provider keys), kept as one JSON object sealed by a protector
    /// in a single file. Every call reads the file again, so a key imported by another process
    /// (--import-key) is seen at once. A file the key does not open throws and is never written
    /// over.
    /// </summary>
    public sealed class SecretStore
    {
        private readonly string _path;
        private readonly KeychainSecretProtector _protector;
        private readonly object _gate = new();

        public SecretStore(string path) : this(path, SecretProtectors.For(path)) { }

        public SecretStore(string path, KeychainSecretProtector protector)
        {
            _path = path;
            _protector = protector;
        }

        /// <summary>A secret was stored or removed.</summary>
        public event Action? Changed;

        /// <summary>The secret, or null when none has this name.</summary>
        public string? Get(string name)
        {
            lock (_gate)
                return Load().GetValueOrDefault(name);
        }

        public bool Has(string name)
        {
            lock (_gate)
                return Load().ContainsKey(name);
        }

        public void Set(string name, string value)
        {
            ArgumentException.ThrowIfNullOrEmpty(name);
            ArgumentNullException.ThrowIfNull(value);
            lock (_gate)
            {
                Dictionary<string, string> all = Load();
                all[name] = value;
                Save(all);
            }
            Changed?.Invoke();
        }

        /// <summary>False when there was no secret of that name.</summary>
        public bool Remove(string name)
        {
            lock (_gate)
            {
                Dictionary<string, string> all = Load();
                if (!all.Remove(name)) return false;
                Save(all);
            }
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Stores the key a text file holds, trimmed. False when the file holds no single key
        /// (empty, or words with spaces or lines between them); a file that cannot be read throws.
        /// </summary>
        public bool ImportFromFile(string name, string file)
        {
            string key = File.ReadAllText(file).Trim();
            if (key.Length == 0 || key.Any(char.IsWhiteSpace)) return false;
            Set(name, key);
            return true;
        }

        private Dictionary<string, string> Load()
        {
            if (!File.Exists(_path)) return new(StringComparer.Ordinal);

            byte[] plain = _protector.Unprotect(File.ReadAllBytes(_path));
            try
            {
                var all = JsonSerializer.Deserialize<Dictionary<string, string>>(plain)
                    ?? throw new CryptographicException("the secrets file holds no object");
                return new(all, StringComparer.Ordinal);
            }
            catch (JsonException e)
            {
                throw new CryptographicException("the secrets file opened but is not readable: " + e.Message, e);
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }

        /// <summary>Written as the key file is: to a sibling file, this user's alone, renamed over it, so a reader never sees half a file.</summary>
        private void Save(Dictionary<string, string> all)
        {
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(all);
            byte[] sealedData;
            try { sealedData = _protector.Protect(plain); }
            finally { CryptographicOperations.ZeroMemory(plain); }

            new FileSecretKeyStore(Path.GetFullPath(_path)).Set(sealedData);
        }
    }
}
