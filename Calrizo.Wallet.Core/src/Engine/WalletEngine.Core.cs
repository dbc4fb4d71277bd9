using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

/// <summary>
/// The wallet's engine: it answers what pages ask through the browser (grants and calls), keeps the
/// sites' sessions, limits and budgets, and runs the wallet's own calls for Everywhere.
/// </summary>
public sealed partial class WalletEngine
{
    /// <summary>The origin of the wallet's own calls (Everywhere) in the activity and the limits.</summary>
    public const string OwnOrigin = "calrizo://wallet";

    private const int RequestsPerMinutePerOrigin = 10;
    private const int MaxManifestChars = 64_000;
    private const int MaxTextChars = 200_000;
    private static readonly TimeSpan BusyWait = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RouteDeadlineSlack = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan SessionLength = TimeSpan.FromHours(8);

    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly IWalletUi _ui;
    private readonly Func<IReadOnlyList<ISpeechSource>> _speech;
    private readonly Func<IReadOnlyList<ITextSource>> _text;
    private readonly SecretStore? _secrets;
    private readonly IGuard? _guard;

    private readonly ConcurrentDictionary<string, GrantSession> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _busy = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, Task> _warming = new(StringComparer.Ordinal);
    private readonly object _pictureGate = new();
    private readonly Dictionary<string, List<DateTimeOffset>> _pictureTimes = new(StringComparer.Ordinal);
    private readonly object _askGate = new();
    private readonly Dictionary<string, SharedAsk> _asking = new(StringComparer.Ordinal);
    private readonly object _rateGate = new();
    private readonly Dictionary<string, (List<DateTimeOffset> Times, bool Told)> _requestTimes = new(StringComparer.Ordinal);
    private readonly object _dailyGate = new();
    private readonly Dictionary<string, (int Calls, decimal Money)> _held = new(StringComparer.Ordinal);
    private int _unseenQuiet;

    /// <summary>
    /// The engine over the settings, the activity log, the sources (read again at every call, so a
    /// changed source set is used at once) and the display. Secrets answer whether an OpenRouter key
    /// is there; the guard reads requests to the visitor's agents; the catalog is OpenRouter's list.
    /// </summary>
    public WalletEngine(SettingsStore store, ActivityLog activity, IWalletUi ui,
        Func<IReadOnlyList<ISpeechSource>> speech, Func<IReadOnlyList<ITextSource>> text,
        SecretStore? secrets = null, IGuard? guard = null, IModelCatalog? catalog = null)
    {
        _store = store;
        _activity = activity;
        _ui = ui;
        _speech = speech;
        _text = text;
        _secrets = secrets;
        _guard = guard;
        Catalog = catalog ?? EmptyCatalog.Instance;
    }

    /// <summary>Sites or their unseen requests changed: the tray badge and the Sites page follow.</summary>
    public event Action? SitesChanged;

    /// <summary>OpenRouter's model list, for the consent panel and the model window.</summary>
    public IModelCatalog Catalog { get; }

    /// <summary>The clock; a test sets its own.</summary>
    public Func<DateTimeOffset> Clock { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>How long one text or picture call may take in all, and one source of it; null follows the site's limits.</summary>
    public TimeSpan? TextRouteTimeout { get; set; }
    public TimeSpan? TextSourceTimeout { get; set; }

    /// <summary>How long one speech source may take.</summary>
    public TimeSpan SourceTimeout { get; set; } = TimeSpan.FromSeconds(60);

    private DateTimeOffset Now => Clock();
    private IReadOnlyList<ISpeechSource> _speechSources => _speech();
    private IReadOnlyList<ITextSource> _textSources => _text();

    // ---- Answers and the activity log -------------------------------------------------

    private void Log(ActivityEntry entry)
    {
        if (entry.At == default) entry.At = Now;
        _activity.Add(entry);
    }

    /// <summary>Ends a request: the outcome goes to the log, and the site gets the result, or a refusal.</summary>
    private JsonNode Done(ActivityEntry entry, string outcome, string? note, JsonNode? result = null)
    {
        entry.Outcome = outcome;
        if (note != null) entry.Note = note;
        Log(entry);
        if (result != null) return result;
        // A blocked, declined or unanswered site hears what it hears when there is no wallet.
        return outcome is "invalid" or "limit"
            ? new JsonObject { ["ok"] = false, ["error"] = outcome, ["message"] = note }
            : Wire.Fallback("request");
    }

    private JsonNode Failed(ActivityEntry entry, string outcome, string note, IReadOnlyList<string>? route = null, string? kind = null)
        => FailedObject(entry, outcome, note, route, kind);

    /// <summary>Ends a call that gave no answer: the entry is logged, the caller gets the reason and the route tried.</summary>
    private JsonObject FailedObject(ActivityEntry entry, string outcome, string note, IReadOnlyList<string>? route = null, string? kind = null)
    {
        entry.Outcome = outcome;
        entry.Note = note;
        Log(entry);
        var failed = new JsonObject { ["ok"] = false, ["error"] = kind ?? outcome, ["message"] = note };
        if (route is { Count: > 0 })
            failed["route"] = new JsonArray(route.Select(r => (JsonNode?)r).ToArray());
        return failed;
    }

    private static string? JoinNotes(string? a, string? b) =>
        string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) ? a : a + "; " + b;

    // ---- Small readers ----------------------------------------------------------------

    private static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static int? Int(JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    private static bool Bool(JsonNode? node) => node is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>The record of the origin, made when it has none.</summary>
    private static SiteRecord Site(WalletSettings settings, string origin) =>
        settings.AddSite(new SiteRecord { Origin = origin });

    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    private static TimeSpan Remaining(long deadline) =>
        deadline == long.MaxValue ? TimeSpan.MaxValue
            : TimeSpan.FromSeconds((double)(deadline - Stopwatch.GetTimestamp()) / Stopwatch.Frequency);

    /// <summary>One short line for a failure: a source's own message, or the kind of error.</summary>
    private static string Short(Exception e)
    {
        var text = e is OperationCanceledException ? "took too long" : e.Message.ReplaceLineEndings(" ").Trim();
        if (text.Length == 0) text = e.GetType().Name;
        return text.Length > 160 ? text[..157] + "..." : text;
    }

    /// <summary>An adapter's estimate kept sane: never negative, and a paid source never counts as free.</summary>
    private static decimal SafeEstimate(decimal estimate, bool paid) =>
        estimate < 0 || estimate > 1000 ? (paid ? 0.02m : 0m) : paid && estimate == 0 ? 0.0001m : estimate;

    private static decimal SafeAdd(decimal a, decimal b)
    {
        try { return a + Math.Max(0, b); }
        catch (OverflowException) { return decimal.MaxValue; }
    }

    private static string RouteKey(WalletSettings settings, ITextSource source) => source.Id;

    private static bool SourceOn(WalletSettings settings, string id) => settings.IsOn(id);

    /// <summary>The provider word of a receipt: the TalneBex provider kind.</summary>
    private static string ProviderReceipt(ITextSource source) => ProviderReceipt(source.ProviderKind);

    private static string ProviderReceipt(string kind) => kind;

    private void NoteNotLoaded(Route route, object source, string message)
    {
        if (source is ITextSource text) route.Add(text.Id, text.Name + ": " + message);
    }

    /// <summary>
    /// The steps whose model may be used now. Where the visitor said the wallet never starts a model,
    /// a source that can tell is asked whether its model is loaded, and one that is not is left out.
    /// </summary>
    private async Task<IReadOnlyList<T>> OnlyLoadedAsync<T>(IReadOnlyList<T> steps, Func<T, object> sourceOf,
        Action<object, string> notLoaded, CancellationToken ct)
    {
        if (!_store.Read(s => s.NeverStartModels)) return steps;
        var kept = new List<T>();
        foreach (var step in steps)
        {
            var source = sourceOf(step);
            bool? loaded = null;
            if (source is ILoadCheck check)
            {
                try { loaded = await check.LoadedNowAsync(ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException) { }
            }
            if (loaded == false) notLoaded(source, "model not loaded, and the wallet never starts one");
            else kept.Add(step);
        }
        return kept;
    }

    // ---- Models ----------------------------------------------------------------------

    /// <summary>The model's known name: the one the visitor gave, else the runtime's name made canonical.</summary>
    private static string ModelIdOf(SourceSetting setting) =>
        setting.ModelId is { Length: > 0 } known ? ModelNames.Canon(known)
            : setting.Kind == "agent" ? setting.AgentModel ?? setting.Label ?? setting.Id
            : setting.Kind is "openrouter" or "api" ? ModelNames.Canon(setting.Model ?? setting.Id)
            : ModelNames.FromLocal(setting.Model ?? setting.Id);

    /// <summary>What a source's model is known to do, from its setting, the catalog and where it runs.</summary>
    private ModelFacts FactsOf(SourceSetting setting, ITextSource? source)
    {
        var runs = source?.ProviderKind switch
        {
            "local-model" => "local",
            "home-server" => "home-server",
            _ => null,
        };
        var listed = setting.Kind is "openrouter" or "api" ? Catalog.Find(ModelNames.Canon(setting.Model ?? "")) : null;
        return ModelFacts.Of(setting, listed, runs);
    }

    /// <summary>Whether a source offers the skill to a site that asks for these models.</summary>
    private bool Offers(RequestedModels? spec, SourceSetting setting, string skill)
    {
        if (!(setting.Skills.Count == 0 ? skill == "text.generate" : setting.Skills.Contains(skill))
            && !(skill == "image.generate" && _textSources.Any(t => t.Id == setting.Id && t is IImageSource)))
            return false;
        var facts = FactsOf(setting, _textSources.FirstOrDefault(t => t.Id == setting.Id));
        return ModelFit.Evaluate(facts, ModelIdOf(setting), skill, spec).Offered(ModelFit.DropsOnMismatch(spec, facts));
    }

    /// <summary>Where a speech source runs, in the settings' words.</summary>
    public static string Where(ISpeechSource source) => Where(source.ProviderKind, source.Paid);

    /// <summary>Where a text source runs, in the settings' words.</summary>
    public static string Where(ITextSource source) =>
        source is IAgentTextSource agent ? "your agent (" + agent.Program + ")" : Where(source.ProviderKind, source.Paid);

    private static string Where(string providerKind, bool paid) => providerKind switch
    {
        "local-model" => "on this computer",
        "home-server" => "on your home server",
        _ => paid ? "online, paid" : "online",
    };

    /// <summary>Hours as the pause setting shows them: "12 hours", "1 day", "2 weeks", or "never" for 0.</summary>
    public static string Hours(int hours) => hours switch
    {
        <= 0 => "never",
        _ when hours % 168 == 0 => Plural(hours / 168, "week"),
        _ when hours % 24 == 0 => Plural(hours / 24, "day"),
        _ => Plural(hours, "hour"),
    };

    private static string Plural(int n, string word) =>
        n.ToString(CultureInfo.InvariantCulture) + " " + word + (n == 1 ? "" : "s");
}
