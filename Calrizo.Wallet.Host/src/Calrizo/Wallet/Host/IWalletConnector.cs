namespace Calrizo.Wallet.Host;

public interface IWalletConnector
{
    /// <summary>The wallet's pipe, starting it if absent; null when unavailable.</summary>
    Task<Stream?> ConnectAsync(bool startIfNeeded, CancellationToken ct);
}
