namespace Calrizo.Wallet.Protocol;

/// <summary>
/// One wallet per home: the first to lock the home's lock file owns it until it lets go.
/// </summary>
public static class SingleInstance
{
    /// <summary>The held lock, or null when another wallet of this home holds it.</summary>
    public static IDisposable? TryAcquire()
    {
        Directory.CreateDirectory(WalletPaths.Home);
        try
        {
            // FileShare.None is an exclusive lock on every system (flock on Unix), and the system
            // drops it when the process ends, however it ends.
            return new FileStream(Path.Combine(WalletPaths.Home, "wallet.lock"), FileMode.OpenOrCreate,
                FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null;
        }
    }
}
