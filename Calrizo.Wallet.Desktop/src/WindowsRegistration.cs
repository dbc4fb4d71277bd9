using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// What installing the wallet on Windows sets up for this user: the <c>talnebex://</c> link
/// opening the wallet, the browsers' native-messaging host, and starting with Windows. Install
/// and update apply it, uninstall removes it.
/// </summary>
internal sealed class WindowsRegistration(UserRegistry registry)
{
    private const string SchemeKey = @"Software\Classes\" + LinuxRegistration.LinkScheme;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Calrizo.Wallet";

    /// <summary>Where each Chromium browser looks for native-messaging hosts.</summary>
    private static readonly string[] HostKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts",
        @"Software\Microsoft\Edge\NativeMessagingHosts",
        @"Software\BraveSoftware\Brave-Browser\NativeMessagingHosts",
        @"Software\Chromium\NativeMessagingHosts",
    ];

    public void Apply(string appDir)
    {
        var program = Program(appDir);
        registry.Set(SchemeKey, null, "URL:Agent wallet link");
        registry.Set(SchemeKey, "URL Protocol", "");
        registry.Set(SchemeKey + @"\DefaultIcon", null, Quote(program) + ",0");
        registry.Set(SchemeKey + @"\shell\open\command", null, Quote(program) + " --url \"%1\"");

        // The browsers learn of the host only where the extension's manifest ships beside the
        // wallet, since its key gives the extension's ID.
        var host = Path.Combine(appDir, "calrizo-host.exe");
        var extension = Path.Combine(appDir, "extension", "manifest.json");
        if (!File.Exists(host) || !File.Exists(extension)) return;
        var manifest = ManifestPath();
        Directory.CreateDirectory(Path.GetDirectoryName(manifest)!);
        LinuxRegistration.WriteIfDifferent(manifest,
            NativeHostManifests.ManifestJson(host, NativeHostManifests.ExtensionId(File.ReadAllText(extension))));
        foreach (var key in HostKeys) registry.Set(key + @"\" + NativeHostManifests.HostName, null, manifest);
    }

    public void Remove(string appDir)
    {
        registry.RemoveTree(SchemeKey);
        foreach (var key in HostKeys) registry.RemoveTree(key + @"\" + NativeHostManifests.HostName);
        if (File.Exists(ManifestPath())) File.Delete(ManifestPath());
        registry.Remove(RunKey, RunValue);
    }

    public bool StartsWithWindows(string appDir) =>
        registry.Get(RunKey, RunValue) is { } command && command.Contains(Quote(Program(appDir)), StringComparison.OrdinalIgnoreCase);

    public void SetStartWithWindows(string appDir, bool on)
    {
        if (on) registry.Set(RunKey, RunValue, Quote(Program(appDir)) + " --background");
        else registry.Remove(RunKey, RunValue);
    }

    private static string Program(string appDir) => Path.Combine(appDir, "Calrizo.Wallet.exe");
    private static string ManifestPath() => Path.Combine(WalletPaths.Home, NativeHostManifests.HostName + ".json");
    private static string Quote(string path) => "\"" + path + "\"";
}
