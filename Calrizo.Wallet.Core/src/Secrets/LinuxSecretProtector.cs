/*
 * Decides where the secrets-file key lives on Linux: a Secret Service item when one is given,
 * otherwise a file item. Resolve reads both stores once, on the first ReadKey, and copies a key
 * found only in the file into the service when the service accepts it. _primary records which
 * store writes go to. _fileKey keeps the file's copy so FallbackKey can offer it while the service
 * is primary, and FallbackKeyOpened promotes a key that worked. All state is guarded by _gate, and
 * keys are copied with ToArray on the way in and out.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// The key of the secrets file on Linux. With a Secret Service on the session bus the
    /// key sits in the user's keyring; without one — a headless box has no session bus —
    /// it is kept in its own file. If the key is already on one and reachable on the
    /// other, it migrates to the more secure one.
    /// </summary>
    public sealed class LinuxSecretProtector : KeychainSecretProtector
    {
        private readonly ISecretKeyItem? _service;
        private readonly ISecretKeyItem _file;

        /// <summary>
        /// Set before either store is read, so the lookup runs at most once even if it throws.
        /// </summary>
        private bool _resolved;
        private byte[]? _key;
        /// <summary>
        /// The file's key as read by Resolve, or the key just pushed into the service by
        /// FallbackKeyOpened.
        /// </summary>
        private byte[]? _fileKey;
        private PrimaryStore _primary;

        private readonly object _gate = new();

        private enum PrimaryStore { Service, File }

        public LinuxSecretProtector(ISecretKeyItem? service, ISecretKeyItem file,
                                    string purpose = "secrets")
            : base(file, purpose)
        {
            _service = service;
            _file = file;
        }

        protected override string KeyStoreName => _service is not null ? "Secret Service" : "key file";

        protected override byte[]? ReadKey()
        {
            Resolve();
            lock (_gate)
                return _key?.ToArray();
        }

        protected override void WriteKey(byte[] key)
        {
            lock (_gate)
            {
                // While the service is primary, a failed service write is raised and never moved
                // to the file.
                if (_service is not null && _primary == PrimaryStore.Service)
                {
                    try
                    {
                        _service.Set(key);
                        _key = key.ToArray();
                        return;
                    }
                    catch (IOException e)
                    {
                        throw new CryptographicException(
                            "the Secret Service would not keep the key of the secrets file: " + e.Message, e);
                    }
                }

                try
                {
                    // Reached with no service or with the file primary; a successful write makes
                    // the file primary.
                    _file.Set(key);
                    _primary = PrimaryStore.File;
                    _key = key.ToArray();
                }
                catch (IOException e)
                {
                    throw new CryptographicException(
                        "the key file would not keep the key of the secrets file: " + e.Message, e);
                }
            }
        }

        protected override byte[]? FallbackKey()
        {
            // Only offered while the service is primary, for instance when the service item and
            // the file hold different keys.
            lock (_gate)
                return _primary != PrimaryStore.Service ? null : _fileKey?.ToArray();
        }

        protected override void FallbackKeyOpened(byte[] key)
        {
            lock (_gate)
            {
                // The key that opened the secrets becomes the cached key even if the service
                // rejects it below.
                _key = key.ToArray();

                if (_service is not null)
                {
                    try
                    {
                        _service.Set(key);
                        _primary = PrimaryStore.Service;
                        _fileKey = key.ToArray();
                        return;
                    }
                    catch (IOException) { }
                }

                // The service is missing or refused the key, so the file stays the place for later
                // writes.
                _primary = PrimaryStore.File;
            }
        }

        private void Resolve()
        {
            lock (_gate)
            {
                if (_resolved) return;
                _resolved = true;

                byte[]? fromService = null;
                IOException? serviceError = null;
                if (_service is not null)
                {
                    try { fromService = _service.Get(); }
                    catch (IOException e) { serviceError = e; }
                }

                byte[]? fromFile = null;
                IOException? fileError = null;
                try { fromFile = _file.Get(); }
                catch (IOException e) { fileError = e; }
                // Kept even when the service key wins below, so FallbackKey can offer it.
                _fileKey = fromFile;

                if (fromService is not null)
                {
                    _key = fromService;
                    _primary = PrimaryStore.Service;
                    return;
                }

                if (fromFile is not null)
                {
                    // Migration: a key only in the file is copied into the service, and on failure
                    // the file stays primary.
                    if (_service is not null)
                    {
                        try
                        {
                            _service.Set(fromFile);
                            _key = fromFile;
                            _primary = PrimaryStore.Service;
                            return;
                        }
                        catch (IOException) { }
                    }

                    _key = fromFile;
                    _primary = PrimaryStore.File;
                    return;
                }

                // With no key in either store, a service error is raised instead of returning
                // null.
                if (serviceError is not null)
                    throw new CryptographicException(
                        "the Secret Service did not give the key of the secrets file: " + serviceError.Message,
                        serviceError);

                // A file error counts only without a service; with one, an unreadable file ends as
                // no key below.
                if (fileError is not null && _service is null)
                    throw new CryptographicException(
                        "the key file did not give the key of the secrets file: " + fileError.Message, fileError);

                // No key anywhere: ReadKey returns null, and the next WriteKey goes to the service
                // when one exists.
                _key = null;
                _primary = _service is not null ? PrimaryStore.Service : PrimaryStore.File;
            }
        }
    }
}
