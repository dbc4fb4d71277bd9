/*
 * An IOException raised when a Keychain call fails, keeping that call's numeric status in Status.
 */
namespace Calrizo.Wallet.Secrets
{
    /// <summary>A Keychain call failed.</summary>
    public sealed class KeychainException : System.IO.IOException
    {
        public KeychainException(int status, string message) : base(message)
            => Status = status;

        public int Status { get; }
    }
}
