using Calrizo.Wallet.Protocol;
using Velopack;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Updates through Velopack where it installed the wallet (Windows, macOS). The feed is the
/// Linux one's sibling; a custom home may name another, as for Linux.
/// </summary>
internal sealed class VelopackUpdateEngine : IUpdateEngine
{
    public const string FeedUrl = "https://updates.example/downloads/" + "velopack";
    private readonly UpdateManager _manager;
    private UpdateInfo? _found;

    public VelopackUpdateEngine()
    {
        var feed = WalletPaths.IsCustomHome && Environment.GetEnvironmentVariable(LinuxUpdateEngine.FeedVariable) is { Length: > 0 } other
            ? other : FeedUrl;
        _manager = new UpdateManager(feed);
    }

    public bool CanUpdateItself => _manager.IsInstalled;

    public async Task<string?> CheckAsync(CancellationToken ct)
    {
        _found = await _manager.CheckForUpdatesAsync().WaitAsync(ct).ConfigureAwait(false);
        return _found?.TargetFullRelease.Version.ToString();
    }

    public Task DownloadAsync(Action<int> progress, CancellationToken ct) =>
        _manager.DownloadUpdatesAsync(_found ?? throw new InvalidOperationException("Check for updates first."), progress, cancelToken: ct);

    public void ApplyAndRestart() =>
        _manager.ApplyUpdatesAndRestart((_found ?? throw new InvalidOperationException("Check for updates first.")).TargetFullRelease);
}
