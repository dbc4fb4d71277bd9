namespace Calrizo.Wallet.Secrets
{
    /// <summary>
    /// One place that keeps the key of the secrets file: an item in a keyring or a key file.
    /// A failure to reach it comes out as IOException, the one type the protectors catch.
    /// </summary>
    public interface ISecretKeyItem
    {
        /// <summary>The key, or null when the place holds none.</summary>
        byte[]? Get();

        /// <summary>Keeps the key, over whatever was there.</summary>
        void Set(byte[] value);
    }
}
