using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Direct;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Everything the windows reach: the wallet's stores in its home, the sources, the engine and its
/// services, the desktop host and, over an operating-system layer handed in, Everywhere. App builds
/// it once at start, Start opens the pipes and the tray, Dispose closes them.
/// </summary>
internal sealed class WalletServices : IDisposable
{
    private readonly List<IDisposable> _running = [];

    public WalletServices(Action quit, EverywhereLayer? everywhere = null)
    {
        var home = WalletPaths.Home;
        Quit = quit;
        Store = new SettingsStore(home);
        Activity = new ActivityLog(home);
        Secrets = new SecretStore(Path.Combine(home, "secrets.dat"));
        Http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        Sources = new SourceSet(Store, Secrets, Http, catalogPath: Path.Combine(home, "openrouter-models.json"));
        GuardLedger = new GuardLedger(Path.Combine(home, "guard-ledger.json"));
        // The host is made before the engine, which answers through it; it only keeps this object.
        Ui = new DesktopUi(this);
        var guard = new GuardService(Store, GuardLedger, new NoJev(), judgeClient: Sources.Judge);
        Engine = new WalletEngine(Store, Activity, Ui, () => Sources.All, () => Sources.Text, Secrets, guard, Sources.Catalog);
        Registry = new RegistryPlatformService(Store, Secrets, Activity, new LocalRuntimeScanner(LocalEndpoints),
            () => Sources.Text, () => Sources.All, Sources.CreateTextSource, Sources.CreateSpeechSource);
        Pairings = new Pairings(home);
        Direct = new DirectConnections(Engine, Pairings);
        Updater = new Updater(Updater.ForThisPlatform(), quit);
        LinuxRegistration = LinuxRegistration.ForThisUser();
        Registration = OperatingSystem.IsWindows() && !WalletPaths.IsCustomHome ? new WindowsRegistration(new UserRegistry()) : null;
        if (everywhere is null) return;
        // Everywhere's two jobs over the same store and engine, with the desktop's notice and popup as their screens.
        Func<EverywhereSettings> settings = () => Store.Read(s => s.Everywhere);
        var popup = new CheckPopup();
        var dictation = new DictationController(everywhere.Microphone, Engine, everywhere.Inserter, new EverywhereIndicator(), settings,
            onError: error => ErrorLog.Write(home, error));
        popup.Controller = new SelectionCheckController(new SelectionReader(everywhere.Clipboard, everywhere.Keyboard), Engine,
            everywhere.Inserter, everywhere.Clipboard, everywhere.Windows, popup, settings, error => ErrorLog.Write(home, error));
        Everywhere = new EverywhereService(Store, new HotkeyMonitor(everywhere.Hook), dictation, popup.Controller, everywhere.Probe, everywhere.Keyboard);
        HotkeyProbe = everywhere.Probe;
    }

    public Action Quit { get; }
    public SettingsStore Store { get; }
    public ActivityLog Activity { get; }
    public SecretStore Secrets { get; }
    public HttpClient Http { get; }
    public SourceSet Sources { get; }
    public GuardLedger GuardLedger { get; }
    public WalletEngine Engine { get; }
    public RegistryPlatformService Registry { get; }
    public DesktopUi Ui { get; }
    public Updater Updater { get; }
    public DirectConnections Direct { get; }
    public Pairings Pairings { get; }

    /// <summary>
    /// Everywhere's hotkeys; null when no operating-system layer was handed in (this code has none
    /// of its own: see stubs/Everywhere).
    /// </summary>
    public EverywhereService? Everywhere { get; }

    /// <summary>Tells whether a hotkey is free, from the operating-system layer; null without one.</summary>
    public IHotkeyProbe? HotkeyProbe { get; }

    /// <summary>Windows' start-with-Windows and link registration; null elsewhere and for a custom home.</summary>
    public WindowsRegistration? Registration { get; }

    /// <summary>The Linux desktop registration; null elsewhere and for a custom home.</summary>
    public LinuxRegistration? LinuxRegistration { get; }

    /// <summary>
    /// Opens the browser's pipe (with the links it hands over), the agents' pipe where the peer
    /// program can be read (Linux, macOS), the paired sites, Everywhere's hotkeys and the tray.
    /// </summary>
    public void Start(Avalonia.Application app)
    {
        var pipe = new PipeServer(Engine, (link, userActivation) => OpenLink(link, userActivation, handed: false));
        pipe.Start();
        _running.Add(pipe);
        IAgentProcessInfo? processes = OperatingSystem.IsLinux() ? new LinuxAgentProcessInfo()
            : OperatingSystem.IsMacOS() ? new MacAgentProcessInfo() : null;
        if (processes is not null)
        {
            var agents = new AgentPipeServer(Registry, Store, Activity, Engine, processes, Ui, Ui, Ui,
                log: error => ErrorLog.Write(WalletPaths.Home, error));
            agents.Start();
            _running.Add(agents);
        }
        Direct.Start();
        _running.Add(Direct);
        _running.Add(Sources);
        if (Everywhere is not null)
        {
            Everywhere.Start();
            _running.Add(Everywhere);
        }
        MacBundle.RegisterBrowsers();
        Ui.CreateTray(app, Quit);
    }

    /// <summary>A link from the browser or the command line; a refused one is shown with the reason.</summary>
    public void OpenLink(string? link, bool userActivation, bool handed)
    {
        if (Direct.Open(link, userActivation, handed, out var why) is null)
            Ui.ShowInfo(new InfoModel("Link from a site", why, null, null));
    }

    public void Dispose()
    {
        foreach (var part in _running) part.Dispose();
    }

    /// <summary>Only the sources' own addresses on this computer are worth a runtime scan.</summary>
    private IReadOnlyList<string> LocalEndpoints() => Store.Read(s => s.Sources
        .Where(x => x.Endpoint is { Length: > 0 } e && Uri.TryCreate(e, UriKind.Absolute, out var uri) && uri.IsLoopback)
        .Select(x => x.Endpoint!).Distinct(StringComparer.OrdinalIgnoreCase).ToList());

    /// <summary>
    /// Jev, the wallet's own decision model, has no client in this code: the guard reports it as
    /// without a key, and the visitor picks one of their own models as the judge instead.
    /// </summary>
    private sealed class NoJev : IDecisionClient
    {
        public bool HasKey => false;

        public Task<DecisionAnswer> AskAsync(JsonObject state, IReadOnlyDictionary<string, string> statements, CancellationToken ct) =>
            throw new DecisionException("Jev cannot be reached from this wallet; pick one of your own models as the judge");
    }
}
