using System.IO;
using System.Net.Http;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Where the Linux updater looks, reads and writes — everything it
/// needs from outside itself, gathered so that a test can run it against
/// nothing but a temporary folder and a temporary feed.
///
/// The restart is here as well: a test that ran the updater for real
/// would start real wallets; <see cref="StartRestarted"/> lets the
/// restart be observed without any of them starting.
/// </summary>
internal sealed record LinuxUpdateOptions
{
    public required HttpClient Http { get; init; }

    /// <summary>
    /// Kept without a trailing '/', since the engine joins names with "/".
    /// </summary>
    public required string FeedBase { get; init; }

    /// <summary>
    /// The folder the installation sits in. The installation's own
    /// folders are asked of this one, never of <see cref="RunningFolder"/>:
    /// a wallet started from a folder that looks like one is not an
    /// installation.
    /// </summary>
    public required string DataRoot { get; init; }

    /// <summary>
    /// Where the wallet that is asked to update was started from — named
    /// only for the look-alike guard; the installation is
    /// <see cref="InstallRoot"/>.
    /// </summary>
    public required string RunningFolder { get; init; }

    public required string RunningVersion { get; init; }

    /// <summary>The process of the wallet that is replaced before it starts again.</summary>
    public required int ProcessId { get; init; }

    /// <summary>
    /// Restarts for real by default; tests swap in a recorder.
    /// </summary>
    public Action<string, int> StartRestarted { get; init; } = LinuxRestart.StartDetached;

    /// <summary>
    /// The downloads folder lives under here, never under RunningFolder.
    /// </summary>
    public string InstallRoot => Path.Combine(DataRoot, LinuxInstall.FolderName);

    public string VersionsRoot => LinuxInstall.VersionsRoot(DataRoot);

    /// <summary>
    /// What the wallet uses itself: the feed, the folders and the
    /// version. The environment names another feed only where
    /// <see cref="WalletPaths.IsCustomHome"/> says a test is at work.
    /// </summary>
    public static LinuxUpdateOptions ForThisUser()
    {
        string feedBase = LinuxUpdateEngine.FeedUrl;
        // The environment is read only under a custom home; an empty value leaves the real feed.
        if (WalletPaths.IsCustomHome
            && Environment.GetEnvironmentVariable(LinuxUpdateEngine.FeedVariable)
               is { Length: > 0 } fromEnvironment)
        {
            feedBase = fromEnvironment;
        }

        return new LinuxUpdateOptions
        {
            Http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) },
            FeedBase = feedBase.TrimEnd('/'),
            DataRoot = WalletPaths.DataRoot,
            RunningFolder = AppContext.BaseDirectory,
            RunningVersion = WalletPaths.Version,
            ProcessId = Environment.ProcessId,
        };
    }
}
