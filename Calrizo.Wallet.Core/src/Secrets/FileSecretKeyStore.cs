using System;
using System.IO;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// The key kept in its own 32-byte file, for Linux machines that have no Secret Service.
    /// The write goes to a sibling file that is renamed over it, because a reader must
    /// never see half a key.
    /// </summary>
    internal sealed class FileSecretKeyStore : ISecretKeyItem
    {
        private const int KeySize = 32;

        private readonly string _path;

        public FileSecretKeyStore(string path) => _path = path;

        public byte[]? Get()
        {
            if (!File.Exists(_path)) return null;

            byte[] value = File.ReadAllBytes(_path);
            // A file of any other length throws rather than reading as absent; only a missing file
            // gives null.
            if (value.Length != KeySize)
                throw new IOException(
                    $"the key file is damaged ({value.Length} bytes instead of {KeySize}): {_path}");

            return value;
        }

        public void Set(byte[] value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);

            string temporary = _path + ".tmp";
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
            // This mode applies only when the file is created; Windows has no Unix mode to set.
            if (!OperatingSystem.IsWindows())
                options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

            using (var stream = new FileStream(temporary, options))
                stream.Write(value);

            File.Move(temporary, _path, overwrite: true);

            // Set again after the move, because a leftover .tmp file keeps whatever mode it
            // already had. A failure here is ignored because the key is already written.
            if (!OperatingSystem.IsWindows())
            {
                try { File.SetUnixFileMode(_path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
