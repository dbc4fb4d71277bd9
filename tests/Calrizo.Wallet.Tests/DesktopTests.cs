/*
 * Tests the Linux update path and desktop registration without a display. Each LinuxUpdateEngine
 * is built over a temporary install root that holds versions/<running> with a current symlink to
 * it, plus an in-memory HTTP handler serving latest.json and the package, so check, download,
 * verify, unpack and the symlink switch all run against real files. Updater is tested over the
 * same engine, with a counter in place of quitting. LinuxRegistration writes its desktop entry,
 * icon and browser manifests into a fake home, while recorded tools capture the programs it would
 * run.
 */
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Calrizo.Wallet.Desktop;
using Xunit;

namespace Calrizo.Wallet.Tests;

// The desktop program's own rules that run without a display: the Linux updater (check, download,
// verify, unpack, switch) with the sidebar's Updater over it, and the Linux registration written
// into a temporary root.
public class DesktopTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("calrizo-desktop-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Ordering follows semantic versioning: a prerelease ranks below its release, numeric
    /// prerelease parts compare as numbers (rc.2 &lt; rc.10), a longer prerelease with equal
    /// leading parts ranks higher, build metadata after + does not count, and alpha ranks below
    /// beta.
    /// </summary>
    [Theory]
    [InlineData("1.0.0", "1.0.1", true)]
    [InlineData("1.9.0", "1.10.0", true)]
    [InlineData("1.0.0-rc.1", "1.0.0", true)]
    [InlineData("1.0.0-alpha", "1.0.0-alpha.1", true)]
    [InlineData("1.0.0-rc.2", "1.0.0-rc.10", true)]
    [InlineData("1.0.0", "1.0.0+build.7", false)]
    [InlineData("2.0.0", "1.9.9", false)]
    [InlineData("1.0.0-beta", "1.0.0-alpha.9", false)]
    public async Task OnlyANewerVersionIsOffered(string running, string offered, bool isNewer)
    {
        var engine = Engine(running, Feed(offered, "wallet.tar.gz", new string('a', 64), 10));
        Assert.Equal(isNewer ? offered : null, await engine.CheckAsync(default));
    }

    /// <summary>
    /// A feed file name with a directory part, going up or down, is refused at check time with
    /// InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData("../wallet.tar.gz")]
    [InlineData("sub/wallet.tar.gz")]
    public async Task AFeedNamingAnotherPlaceIsRefused(string file)
    {
        var engine = Engine("1.0.0", Feed("1.0.1", file, new string('a', 64), 10));
        await Assert.ThrowsAsync<InvalidDataException>(() => engine.CheckAsync(default));
    }

    [Fact]
    public async Task AnUpdateIsUnpackedSwitchedToAndRestarted()
    {
        var package = Package();
        var restarted = new List<string>();
        // The feed's hash and size match the package bytes, so the download is accepted.
        var engine = Engine("1.0.0", Feed("1.1.0", "wallet.tar.gz", Sha(package), package.Length, package), restarted);

        Assert.True(engine.CanUpdateItself);
        Assert.Equal("1.1.0", await engine.CheckAsync(default));
        await engine.DownloadAsync(_ => { }, default);
        engine.ApplyAndRestart();

        var current = Path.Combine(_root, "AgentWallet", "current");
        // The current link now points at versions/1.1.0, and the package's wallet-1.1.0/app/
        // prefix is stripped when unpacking.
        Assert.EndsWith(Path.Combine("versions", "1.1.0"), new DirectoryInfo(current).LinkTarget);
        Assert.Equal("new wallet", File.ReadAllText(Path.Combine(current, "Calrizo.Wallet")));
        // The tar gives calrizo-host only user read and write, so the execute bit seen here is set
        // by the engine.
        Assert.True(File.GetUnixFileMode(Path.Combine(current, "calrizo-host")).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal([Path.Combine(_root, "AgentWallet")], restarted);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ADamagedDownloadIsRefusedAndNothingSwitches(bool wrongSize)
    {
        var package = Package();
        // With wrongSize true the hash is right but the stated size is one byte too large; with
        // false the size is right but the hash is of different bytes.
        var sha = wrongSize ? Sha(package) : Sha([.. package, 1]);
        var engine = Engine("1.0.0", Feed("1.1.0", "wallet.tar.gz", sha, package.Length + (wrongSize ? 1 : 0), package), []);
        await engine.CheckAsync(default);

        await Assert.ThrowsAsync<InvalidDataException>(() => engine.DownloadAsync(_ => { }, default));
        // A refused download leaves nothing to apply, and current still points at 1.0.0.
        Assert.Throws<InvalidOperationException>(engine.ApplyAndRestart);
        Assert.EndsWith(Path.Combine("versions", "1.0.0"), new DirectoryInfo(Path.Combine(_root, "AgentWallet", "current")).LinkTarget);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task CheckForUpdatesOffersTheFeedsVersionAndAnInstallQuitsOrSaysWhyNot(bool damaged)
    {
        var package = Package();
        var quits = 0;
        var updater = new Updater(Engine("1.0.0", Feed("1.1.0", "wallet.tar.gz", Sha(damaged ? [.. package, 1] : package), package.Length, package), []), () => quits++);

        await updater.CheckAsync();
        Assert.Equal((UpdateState.Available, "1.1.0"), (updater.State, updater.NewVersion));
        await updater.InstallAsync();

        Assert.Equal(damaged ? 0 : 1, quits);
        // After a good install the updater stays Downloading while the app quits; a damaged one
        // ends Failed with its error and does not quit.
        Assert.Equal(damaged ? UpdateState.Failed : UpdateState.Downloading, updater.State);
        if (damaged) Assert.StartsWith("The update did not work: ", updater.Error);
    }

    [Fact]
    public void RegisteringWritesTheEntryIconsAndManifestsOfInstalledBrowsers()
    {
        var app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        File.WriteAllText(Path.Combine(app, "calrizo-host"), "");
        Directory.CreateDirectory(Path.Combine(app, "extension"));
        var key = Convert.ToBase64String(RSA.Create(2048).ExportSubjectPublicKeyInfo());
        File.WriteAllText(Path.Combine(app, "extension", "manifest.json"), "{\"key\":\"" + key + "\"}");
        var home = Path.Combine(_root, "home");
        var config = Path.Combine(home, ".config");
        var data = Path.Combine(home, ".local", "share");
        // Only Chromium's config folder exists, so only Chromium gets a native messaging manifest
        // and no google-chrome folder is created.
        Directory.CreateDirectory(Path.Combine(config, "chromium"));
        var tools = new RecordedTools();
        // The icon source returns one 48-pixel icon, whose bytes are written as the hicolor PNG.
        var registration = new LinuxRegistration(new FileLoginItemStore(), tools, home, config, data, () => [(48, [1, 2, 3])]);

        var said = registration.Apply(app);
        registration.SetStartAtLogin(app, true);

        Assert.Contains("browser Chromium: written", said);
        Assert.Contains(Path.Combine(app, "calrizo-host"),
            File.ReadAllText(Path.Combine(config, "chromium", "NativeMessagingHosts", "org.talnebex.wallet.json")));
        Assert.False(Directory.Exists(Path.Combine(config, "google-chrome")));
        var entry = File.ReadAllText(Path.Combine(data, "applications", LinuxRegistration.DesktopId));
        Assert.Contains($"Exec=\"{Path.Combine(app, "Calrizo.Wallet")}\" --url %u", entry);
        Assert.Contains("MimeType=x-scheme-handler/talnebex;", entry);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(data, "icons", "hicolor", "48x48", "apps", "org.talnebex.wallet.png")));
        // RecordedTools reports only xdg-mime as present, and its single run makes the wallet the
        // handler for talnebex: links.
        Assert.Equal(["xdg-mime default org.talnebex.wallet.desktop x-scheme-handler/talnebex"], tools.Ran);
        Assert.True(registration.StartsAtLogin(app));
        registration.SetStartAtLogin(app, false);
        Assert.False(registration.StartsAtLogin(app));
    }

    /// <summary>
    /// Creating the current symlink fails if one already exists, so a test builds at most one
    /// engine over its root.
    /// </summary>
    private LinuxUpdateEngine Engine(string running, Dictionary<string, byte[]> feed, List<string> restarted = null)
    {
        // The running copy sits in an installed version folder, so it may update itself.
        var folder = Directory.CreateDirectory(Path.Combine(_root, "AgentWallet", "versions", running)).FullName;
        Directory.CreateSymbolicLink(Path.Combine(_root, "AgentWallet", "current"), folder);
        return new LinuxUpdateEngine(new LinuxUpdateOptions
        {
            Http = new HttpClient(new FeedHandler(feed)),
            FeedBase = "http://127.0.0.1/feed",
            DataRoot = _root,
            RunningFolder = folder,
            RunningVersion = running,
            ProcessId = 1,
            StartRestarted = (installRoot, _) => restarted?.Add(installRoot),
        });
    }

    /// <summary>
    /// latest.json names the version, file, sha256 and size, and the package is served under /feed/
    /// plus the file name, empty when none is given.
    /// </summary>
    private static Dictionary<string, byte[]> Feed(string version, string file, string sha, long size, byte[] package = null) => new()
    {
        ["/feed/latest.json"] = Encoding.UTF8.GetBytes($"{{\"version\":\"{version}\",\"file\":\"{file}\",\"sha256\":\"{sha}\",\"size\":{size}}}"),
        ["/feed/" + file] = package ?? [],
    };

    private static byte[] Package()
    {
        using var bytes = new MemoryStream();
        // leaveOpen keeps the bytes readable after gzip closes, and the block must close the tar
        // and gzip streams first so the gzip ending is written before ToArray.
        using (var gzip = new GZipStream(bytes, CompressionLevel.Fastest, leaveOpen: true))
        using (var tar = new TarWriter(gzip))
        {
            foreach (var name in new[] { "Calrizo.Wallet", "calrizo-host", "calrizo-mcp" })
                tar.WriteEntry(new PaxTarEntry(TarEntryType.RegularFile, "wallet-1.1.0/app/" + name)
                {
                    DataStream = new MemoryStream(Encoding.UTF8.GetBytes(name == "Calrizo.Wallet" ? "new wallet" : "")),
                    Mode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
        }
        return bytes.ToArray();
    }

    private static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Serves by path alone, and any path not in the dictionary gets 404.
    /// </summary>
    private sealed class FeedHandler(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(request.RequestUri!.AbsolutePath, out var body)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private sealed class RecordedTools : ISessionTools
    {
        public List<string> Ran { get; } = [];
        public bool Exists(string program) => program == "xdg-mime";
        public void Run(string program, string[] arguments, TimeSpan timeout) => Ran.Add(program + " " + string.Join(' ', arguments));
    }
}
