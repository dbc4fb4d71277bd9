using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Desktop;

internal enum UpdateState { Idle, Checking, UpToDate, Available, Downloading, Failed }

/// <summary>
/// The wallet's own updates as the sidebar and the tray see them: one check or install at a time
/// over the platform's engine, with its state, progress and last error. Changed may come from any
/// thread.
/// </summary>
internal sealed class Updater(IUpdateEngine engine, Action quit)
{
    private static readonly TimeSpan Limit = TimeSpan.FromMinutes(10);
    private int _busy;

    public UpdateState State { get; private set; }
    public string? NewVersion { get; private set; }
    public int Percent { get; private set; }
    public string? Error { get; private set; }
    public bool CanUpdateItself => engine.CanUpdateItself;
    public event Action? Changed;

    /// <summary>The engine of this platform: the Linux updater, or Velopack's elsewhere.</summary>
    public static IUpdateEngine ForThisPlatform() =>
        OperatingSystem.IsLinux() ? new LinuxUpdateEngine() : new VelopackUpdateEngine();

    public Task CheckAsync() => RunAsync(UpdateState.Checking, async ct =>
    {
        NewVersion = await engine.CheckAsync(ct).ConfigureAwait(false);
        Set(NewVersion is null ? UpdateState.UpToDate : UpdateState.Available);
    });

    /// <summary>Downloads what the check found, switches to it and quits so it starts again.</summary>
    public Task InstallAsync() => State != UpdateState.Available ? Task.CompletedTask : RunAsync(UpdateState.Downloading, async ct =>
    {
        Percent = 0;
        await engine.DownloadAsync(percent => { Percent = percent; Changed?.Invoke(); }, ct).ConfigureAwait(false);
        engine.ApplyAndRestart();
        quit();
    });

    private async Task RunAsync(UpdateState state, Func<CancellationToken, Task> work)
    {
        // A second request while one runs is dropped: the button is disabled for that time.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        if (!engine.CanUpdateItself) { Volatile.Write(ref _busy, 0); return; }
        try
        {
            Error = null;
            Set(state);
            using var timeout = new CancellationTokenSource(Limit);
            await work(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            ErrorLog.Write(WalletPaths.Home, error);
            Error = error is OperationCanceledException ? "The update took too long. Try again later."
                : "The update did not work: " + error.Message;
            Set(UpdateState.Failed);
        }
        finally { Volatile.Write(ref _busy, 0); }
    }

    private void Set(UpdateState state) { State = state; Changed?.Invoke(); }
}
