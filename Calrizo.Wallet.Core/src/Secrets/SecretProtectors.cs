using System;
using System.IO;

namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// Which protector keeps the key of a secrets file on this computer. On Linux that is the
    /// Secret Service when one answers on the session bus, else a key file beside the secrets
    /// file. The code has no Windows or macOS protector yet, so there the key file serves too,
    /// and <see cref="StorageSentence"/> says so.
    /// </summary>
    public static class SecretProtectors
    {
        /// <summary>Asked once per process: the bus is not asked again for every store.</summary>
        private static readonly Lazy<bool> ServiceAnswers = new(() =>
        {
            if (!OperatingSystem.IsLinux()) return false;
            try
            {
                new SecretServiceKeyStore().CheckAvailable();
                return true;
            }
            catch (IOException) { return false; }
        });

        /// <summary>The protector for the secrets file at this path; its key file is NAME.key beside it.</summary>
        public static KeychainSecretProtector For(string secretsPath) =>
            new LinuxSecretProtector(
                ServiceAnswers.Value ? new SecretServiceKeyStore() : null,
                new FileSecretKeyStore(Path.ChangeExtension(Path.GetFullPath(secretsPath), ".key")));

        /// <summary>One sentence for the settings pages: where keys are kept and what locks them.</summary>
        public static string StorageSentence => ServiceAnswers.Value
            ? "Keys are kept encrypted on this computer, locked by a key in your keyring (the Secret Service)."
            : "Keys are kept encrypted on this computer, locked by a key in a file beside them in the wallet's folder"
              + (OperatingSystem.IsWindows() ? "." : " that only you can read.");
    }
}
