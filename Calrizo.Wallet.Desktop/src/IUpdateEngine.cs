namespace Calrizo.Wallet.Desktop;

/// <summary>
/// One way of updating the wallet in place: check the feed, download the newer version, then
/// switch to it and start again.
/// </summary>
internal interface IUpdateEngine
{
    /// <summary>Whether this copy is installed so that it can replace itself.</summary>
    bool CanUpdateItself { get; }

    /// <summary>The newer version on offer, or null when this one is the newest.</summary>
    Task<string?> CheckAsync(CancellationToken ct);

    /// <summary>Downloads what the last check found, reporting 0..100.</summary>
    Task DownloadAsync(Action<int> progress, CancellationToken ct);

    void ApplyAndRestart();
}
