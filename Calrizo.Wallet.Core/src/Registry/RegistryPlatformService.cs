/*
 * Gives the wallet's windows and agents one place to read and change text and speech sources,
 * their routes and their API keys. Reads merge the added sources saved in the settings with the
 * live sources the app has built. Each write follows the same path: Shape checks and normalizes a
 * setting and derives its id; for an agent's local-runtime address, ConfirmEndpointAsync asks the
 * visitor; Insert or Replace then writes inside a settings update, and Done logs the change and
 * raises Changed. Keys are written to the secret store under a name SecretName derives. Tests
 * build a source and either read its state or make one small call limited to 90 seconds.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Registry;

/// <summary>
/// One row of ListSources. BuiltIn is true only for rows made from a live source that has no added
/// setting. State is a lowercase, hyphenated source state, or "off" or "configured" when no live
/// state applies.
/// </summary>
public sealed record RegistrySourceInfo(
    string Id,
    string Name,
    string? Kind,
    string Model,
    string Endpoint,
    IReadOnlyList<string> Skills,
    IReadOnlyList<string> Languages,
    string Runs,
    string? ProviderKind,
    bool Paid,
    bool Enabled,
    bool BuiltIn,
    bool HasApiKey,
    string State,
    string StateText);

/// <summary>
/// Language null is the route used for any language; the ids follow the order of the route's stops.
/// </summary>
public sealed record RegistryChainInfo(
    string Skill,
    string? Language,
    IReadOnlyList<string> OrderedSourceIds);

public sealed record RegistryRuntimeInfo(
    string Kind,
    string Endpoint,
    bool Running,
    IReadOnlyList<RuntimeModel> Models,
    long? LatencyMs = null,
    int? HttpStatus = null);

/// <summary>
/// Failure never carries an id; Success carries the affected source id for source and key
/// operations.
/// </summary>
public sealed record RegistryOperationResult(bool Ok, string Message, string? Id = null)
{
    public static RegistryOperationResult Success(string message, string? id = null) =>
        new(true, message, id);

    public static RegistryOperationResult Failure(string message) =>
        new(false, message);
}

/// <summary>
/// Detail holds the trimmed answer of a capability test. LatencyMs is set only when a call was
/// actually made.
/// </summary>
public sealed record RegistryTestResult(
    bool Ok,
    string Message,
    string? Detail = null,
    long? LatencyMs = null);

/// <summary>
/// The one way the settings window, the add-model window and agents change the visitor's sources
/// and routes. Every change is checked here, written to the settings, logged in the activity with
/// who made it, and announced through Changed. Keys go to the secret store and never come back.
/// </summary>
public sealed class RegistryPlatformService
{
    /// <summary>The actor the wallet's own windows pass.</summary>
    public const string Visitor = "you in the window";

    /// <summary>
    /// Shape requires every source to serve exactly one of these two skills.
    /// </summary>
    private static readonly string[] Skills = [Router.TextSkill, Router.SpeechSkill];
    /// <summary>
    /// Kinds that reach a runtime at an address. Only these go through endpoint confirmation, only
    /// these may serve speech, and AddSource marks only these as confirmed.
    /// </summary>
    private static readonly string[] LocalKinds = ["lmstudio", "ollama", "openai-compatible"];

    private readonly SettingsStore _store;
    private readonly SecretStore _secrets;
    private readonly ActivityLog _activity;
    private readonly IRuntimeScanner _scanner;
    /// <summary>
    /// These providers are called on each use, so every read sees the sources built at that moment
    /// rather than those built at construction.
    /// </summary>
    private readonly Func<IReadOnlyList<ITextSource>> _text;
    private readonly Func<IReadOnlyList<ISpeechSource>> _speech;
    /// <summary>
    /// The second argument is a key to try instead of the saved one; null means the saved key.
    /// </summary>
    private readonly Func<SourceSetting, string?, ITextSource?> _createText;
    private readonly Func<SourceSetting, ISpeechSource?> _createSpeech;
    /// <summary>
    /// Host resolver handed to EndpointPolicy.AssessAsync; it defaults to the system DNS lookup
    /// when none is given.
    /// </summary>
    private readonly Func<string, CancellationToken, Task<IPAddress[]>> _resolve;

    /// <param name="text">The text sources built now (SourceSet.Text), for names and states.</param>
    /// <param name="speech">The speech sources built now (SourceSet.All), built-in ones included.</param>
    /// <param name="createText">Builds a text source from a setting, with a key to try in place of the saved one.</param>
    /// <param name="createSpeech">Builds a speech source from a setting.</param>
    public RegistryPlatformService(SettingsStore store, SecretStore secrets, ActivityLog activity, IRuntimeScanner scanner,
        Func<IReadOnlyList<ITextSource>> text, Func<IReadOnlyList<ISpeechSource>> speech,
        Func<SourceSetting, string?, ITextSource?> createText, Func<SourceSetting, ISpeechSource?> createSpeech,
        Func<string, CancellationToken, Task<IPAddress[]>>? resolve = null)
    {
        _store = store;
        _secrets = secrets;
        _activity = activity;
        _scanner = scanner;
        _text = text;
        _speech = speech;
        _createText = createText;
        _createSpeech = createSpeech;
        _resolve = resolve ?? ((host, ct) => Dns.GetHostAddressesAsync(host, ct));
    }

    /// <summary>Raised after every change, with the change in words.</summary>
    public event Action<string>? Changed;

    // ---- Reading ---------------------------------------------------------------------

    /// <summary>Added sources first, then the built-in ones; only those serving the skill when one is given.</summary>
    public IReadOnlyList<RegistrySourceInfo> ListSources(string? skill = null)
    {
        // One snapshot serves the whole listing, so every row comes from the same state of the
        // settings.
        var settings = _store.Snapshot();
        var text = _text();
        var speech = _speech();
        var list = new List<RegistrySourceInfo>();
        // A setting with a null Kind only stores the on/off switch of a built-in source
        // (EnableSource writes these), so it is skipped here and shown by the second loop.
        foreach (var s in settings.Sources.Where(s => s.Kind is not null))
        {
            // A setting that names no skill counts as a text source.
            var skills = s.Skills.Count == 0 ? [Router.TextSkill] : s.Skills.ToList();
            // The live source is looked up in the list for its skill. It is null when the app has
            // not built it, for example while it is turned off, and then the saved setting
            // supplies the facts.
            var live = skills.Contains(Router.SpeechSkill)
                ? Facts(speech.FirstOrDefault(x => x.Id == s.Id))
                : Facts(text.FirstOrDefault(x => x.Id == s.Id));
            // Off wins over everything else; otherwise the live state is used, or "configured"
            // when nothing is built. Example: an enabled source whose live state is NeedsKey gives
            // ("needs-key", its live state text).
            var (state, stateText) = !s.Enabled ? ("off", "turned off") : live is { } l ? (StateName(l.State), l.StateText) : ("configured", "configured");
            // The name falls back from the live name to the label, the model and the id. With no
            // live source, OpenRouter sources count as paid, API sources count as paid unless
            // their service is a demo, and the rest count as free.
            list.Add(new RegistrySourceInfo(s.Id, live?.Name ?? s.Label ?? s.Model ?? s.Id, s.Kind, s.Model ?? "",
                s.Endpoint ?? "", skills, s.Languages ?? live?.Languages ?? [], live?.Runs ?? RunsOf(s),
                live?.ProviderKind, live?.Paid ?? (s.Kind == "openrouter" || (s.Kind == "api" && !ApiServices.IsDemo(s.Service))),
                s.Enabled, false, SecretName(s) is { } name && _secrets.Has(name), state, stateText));
        }
        // Every live source is a candidate built-in row, tagged with the skill of the list it came
        // from.
        var builtIn = text.Select(t => (Facts(t)!, Router.TextSkill)).Concat(speech.Select(x => (Facts(x)!, Router.SpeechSkill)));
        foreach (var (live, serves) in builtIn)
        {
            // Ids already listed, whether from an added setting or from an earlier live source,
            // are skipped, so each id appears once.
            if (list.Any(i => i.Id == live.Id)) continue;
            var on = settings.IsOn(live.Id);
            // The key lookup uses a setting with only an Id, so among built-in sources only the
            // built-in speech source can report a saved key.
            list.Add(new RegistrySourceInfo(live.Id, live.Name, null, "", "", [serves], live.Languages ?? [], live.Runs,
                live.ProviderKind, live.Paid, on, true, SecretName(new SourceSetting { Id = live.Id }) is { } name && _secrets.Has(name),
                on ? StateName(live.State) : "off", on ? live.StateText : "turned off"));
        }
        // With a skill, only rows whose skill list contains it are returned; built-in rows have
        // exactly one skill.
        return skill is null ? list : list.Where(i => i.Skills.Contains(skill)).ToList();
    }

    /// <summary>
    /// Builds new records from the saved chains, keeping only each stop's source id in order; a
    /// null skill returns every route.
    /// </summary>
    public IReadOnlyList<RegistryChainInfo> ListChains(string? skill = null) =>
        _store.Read(s => s.Chains.Where(c => skill is null || c.Skill == skill)
            .Select(c => new RegistryChainInfo(c.Skill, c.Language, c.Stops.Select(x => x.SourceId).ToList())).ToList());

    /// <summary>The local runtimes the scanner finds, running or not, with their models.</summary>
    public async Task<IReadOnlyList<RegistryRuntimeInfo>> ListRuntimesAsync(CancellationToken ct = default) =>
        (await _scanner.ScanAsync(ct).ConfigureAwait(false))
            .Select(r => new RegistryRuntimeInfo(r.Kind, r.Endpoint, r.Running, r.Models, r.LatencyMs, r.HttpStatus)).ToList();

    // ---- Sources ----------------------------------------------------------------------

    /// <summary>The visitor adds a source: the address they typed counts as confirmed.</summary>
    public RegistryOperationResult AddSource(SourceDraft draft, string actor)
    {
        // FromDraft leaves the Id empty; Shape derives it.
        var setting = FromDraft(draft);
        // The visitor's path passes fromAgent false, which also allows the API-service kind.
        if (Shape(setting, false) is { } problem) return RegistryOperationResult.Failure(problem);
        // The visitor typed this address, so a local runtime needs no further confirmation; remote
        // kinds never go through confirmation.
        setting.EndpointConfirmed = LocalKinds.Contains(setting.Kind);
        return Insert(setting, actor);
    }

    /// <summary>
    /// An agent adds a source. Another computer, or this one on a port that is not a standard
    /// runtime's, is shown to the visitor first; nothing is saved or contacted before they confirm.
    /// The log names the actor; the window, the agent.
    /// </summary>
    public async Task<RegistryOperationResult> AddSourceAsync(SourceDraft draft, string actor, string agent, IEndpointConfirmationUi confirm, CancellationToken ct)
    {
        // Shape fills in the id that the duplicate check below needs.
        var setting = FromDraft(draft);
        if (Shape(setting, true) is { } problem) return RegistryOperationResult.Failure(problem);
        // Checked before any prompt, so the visitor is not asked about a source that would be
        // rejected anyway; Insert checks again inside its update.
        if (_store.Read(s => s.Source(setting.Id)) is not null)
            return RegistryOperationResult.Failure("The wallet already has this source: " + setting.Id + ".");
        // Marks the agent's origin; TestSourceAsync will not contact a local source with this flag
        // until its endpoint is confirmed.
        setting.AddedByAgent = true;
        setting.LabelFromAgent = setting.Label is not null;
        // This may await the visitor's answer. On a refusal nothing is stored, because Insert runs
        // only afterwards.
        if (await ConfirmEndpointAsync(setting, agent, confirm, ct).ConfigureAwait(false) is { } refused)
            return RegistryOperationResult.Failure(refused + " The source was not added.");
        return Insert(setting, actor);
    }

    /// <summary>The visitor edits an added source; a new address is theirs, so it counts as confirmed.</summary>
    public RegistryOperationResult UpdateSource(string id, SourceUpdate update, string actor)
    {
        // Editable rejects unknown ids, built-in sources and agent sources, and hands back the
        // saved setting.
        if (Editable(id, out var before) is { } problem) return RegistryOperationResult.Failure(problem);
        // Apply works on a copy, so before stays as saved for the comparisons below and if a check
        // fails.
        var next = Apply(before!, update);
        // Shape may give the copy a new id when the kind, model or endpoint changed; Replace moves
        // the references.
        if (Shape(next, false) is { } invalid) return RegistryOperationResult.Failure(invalid);
        // A label the visitor sets is theirs, even on a source an agent added.
        if (update.Label is not null) next.LabelFromAgent = false;
        // Only a changed effective address moves ownership. Example: the visitor replaces a
        // runtime's default address with one on another machine; the source stops counting as
        // agent-added and keeps no agent-confirmed addresses.
        if (Effective(next) != Effective(before!) && LocalKinds.Contains(next.Kind))
        {
            // The visitor now owns the address, so the agent's confirmed addresses no longer bind it.
            next.AddedByAgent = false;
            next.EndpointConfirmed = true;
            next.ConfirmedAddresses = null;
            next.ConfirmedAddressClass = null;
        }
        return Replace(id, next, actor);
    }

    /// <summary>An agent edits an added source; a changed address asks the visitor as adding does.</summary>
    public async Task<RegistryOperationResult> UpdateSourceAsync(string id, SourceUpdate update, string actor, string agent, IEndpointConfirmationUi confirm, CancellationToken ct)
    {
        // Same checks as UpdateSource, but Shape runs with fromAgent true, so an agent cannot
        // switch a source to the API-service kind.
        if (Editable(id, out var before) is { } problem) return RegistryOperationResult.Failure(problem);
        var next = Apply(before!, update);
        if (Shape(next, true) is { } invalid) return RegistryOperationResult.Failure(invalid);
        // Shape may clean the label to null; then the flag stays false.
        if (update.Label is not null) next.LabelFromAgent = next.Label is not null;
        // Unlike the visitor's path, a change of kind alone also forces a new confirmation.
        if (Effective(next) != Effective(before!) || next.Kind != before!.Kind)
        {
            // The confirmation flags are reset on the copy before asking, so a confirmation given
            // for the old address is not carried over to the new one.
            next.AddedByAgent = true;
            next.EndpointConfirmed = false;
            next.ConfirmedAddresses = null;
            next.ConfirmedAddressClass = null;
            // On a refusal the copy is dropped and the saved setting stays as it was.
            if (await ConfirmEndpointAsync(next, agent, confirm, ct).ConfigureAwait(false) is { } refused)
                return RegistryOperationResult.Failure(refused + " The source was not changed.");
        }
        return Replace(id, next, actor);
    }

    /// <summary>
    /// Removes an added source and its route stops. With deleteSecret its saved key goes too;
    /// without applyChanges it only says whether the source can be removed.
    /// </summary>
    public RegistryOperationResult RemoveSource(string id, string actor, bool deleteSecret = false, bool applyChanges = true)
    {
        // Kind null covers both a missing setting and a built-in switch; IsKnown tells the two
        // apart for the message.
        var setting = _store.Read(s => s.Source(id));
        if (setting?.Kind is null)
            return RegistryOperationResult.Failure(IsKnown(id)
                ? "A built-in source cannot be removed; turn it off instead."
                : "The wallet has no source " + id + ".");
        // Dry run: only the existence check above is applied.
        if (!applyChanges) return RegistryOperationResult.Success("The source can be removed.", id);
        _store.Update(s =>
        {
            // Kind is not null keeps any built-in switch that shares the id.
            s.Sources.RemoveAll(x => x.Id == id && x.Kind is not null);
            // Stops and site model lists that name the source are cleared too, so no route or site
            // keeps pointing at a removed id.
            foreach (var chain in s.Chains) chain.Stops.RemoveAll(x => x.SourceId == id);
            foreach (var site in s.Sites)
                foreach (var models in site.Models) models.SourceIds.Remove(id);
        });
        // The key goes only when it was asked for and the source has a key name; keyGone reports
        // the store's answer. Every OpenRouter source without a SecretRef, and the built-in speech
        // source, use the same key name.
        var keyGone = deleteSecret && SecretName(setting) is { } name && _secrets.Remove(name);
        return Done(actor, "removed", "Removed " + (setting.Label ?? setting.Model ?? id) + (keyGone ? " and its saved key" : ""), id);
    }

    /// <summary>Turns a source on or off; a built-in one keeps its switch in a setting without a Kind.</summary>
    public RegistryOperationResult EnableSource(string id, bool enabled, string actor)
    {
        // IsKnown accepts both added and live sources, so a built-in source can be switched even
        // before it has a setting.
        if (!IsKnown(id)) return RegistryOperationResult.Failure("The wallet has no source " + id + ".");
        _store.Update(s =>
        {
            // A source without any setting gets a switch-only setting with no Kind, which
            // ListSources and Editable treat as built-in.
            if (s.Source(id) is { } setting) setting.Enabled = enabled;
            else s.Sources.Add(new SourceSetting { Id = id, Enabled = enabled });
        });
        return Done(actor, "changed", (enabled ? "Turned on " : "Turned off ") + id, id);
    }

    // ---- Routes -----------------------------------------------------------------------

    /// <summary>
    /// The whole order of one skill's route, for one language or (null) any. Every id must be a
    /// source that serves the skill, and at least one of them must be on. Stops already in the
    /// route keep their switches.
    /// </summary>
    public RegistryOperationResult SetOrder(string skill, string? language, IReadOnlyList<string> ids, string actor)
    {
        // The raw tag is validated before Primary folds it, so malformed input is rejected instead
        // of being trimmed and stored.
        if (!string.IsNullOrWhiteSpace(language) && Vocabulary.PrimaryLanguage(language) is null)
            return RegistryOperationResult.Failure("The language must be a tag such as en or de-AT.");
        language = Primary(language);
        // Empty orders and repeated ids are rejected before the sources are looked up.
        if (ids.Count == 0) return RegistryOperationResult.Failure("The order needs at least one source id.");
        if (ids.Distinct().Count() != ids.Count) return RegistryOperationResult.Failure("The order names a source twice.");
        // The candidates include both added and built-in sources that serve the skill.
        var serving = ListSources(skill);
        var unknown = ids.Where(id => serving.All(s => s.Id != id)).ToList();
        if (unknown.Count > 0)
            return RegistryOperationResult.Failure("Not a source for " + skill + ": " + string.Join(", ", unknown) + ". Call status for the ids.");
        // First cannot fail here because every id passed the unknown check. Enabled is the
        // source's own switch, not a stop's.
        if (!ids.Any(id => serving.First(s => s.Id == id).Enabled))
            return RegistryOperationResult.Failure("This order leaves " + skill + " with no source that is on.");
        _store.Update(s =>
        {
            // A route is keyed by skill and primary language; an exact match on null is the
            // any-language route.
            var chain = s.Chains.FirstOrDefault(c => c.Skill == skill && c.Language == language);
            if (chain is null) s.Chains.Add(chain = new SkillChain { Skill = skill, Language = language });
            // Existing stops are reused so their switches and ask-before-paid flags survive, new
            // ids get default stops, and ids left out are dropped. Example: stops [a, b] with ids
            // [b, c] give [b as it was, new c].
            chain.Stops = ids.Select(id => chain.Stops.FirstOrDefault(x => x.SourceId == id) ?? new ChainStop { SourceId = id }).ToList();
        });
        return Done(actor, "changed", "Set the order of " + skill + (language is null ? "" : " (" + language + ")") + ": " + string.Join(", ", ids));
    }

    /// <summary>
    /// Changes only an existing stop; SetOrder must have put the source in the route first.
    /// </summary>
    public RegistryOperationResult SetAskBeforePaid(string skill, string? language, string sourceId, bool ask, string actor) =>
        ChangeStop(skill, language, sourceId, stop => stop.AskBeforePaid = ask, actor,
            (ask ? "Asks before paying for " : "Pays without asking for ") + sourceId + " in " + skill);

    public RegistryOperationResult SetStopEnabled(string skill, string? language, string sourceId, bool enabled, string actor) =>
        ChangeStop(skill, language, sourceId, stop => stop.Enabled = enabled, actor,
            (enabled ? "Turned on " : "Turned off ") + sourceId + " in the route of " + skill);

    /// <summary>
    /// Shared by the stop setters: finds one stop and applies the change to it inside a settings
    /// update.
    /// </summary>
    private RegistryOperationResult ChangeStop(string skill, string? language, string sourceId, Action<ChainStop> change, string actor, string words)
    {
        // Folded like SetOrder, so "en-GB" changes the stop in the "en" route.
        language = Primary(language);
        // The lambda returns whether a stop was found and changed; that flag picks between success
        // and failure.
        var found = _store.UpdateIfChanged(s =>
        {
            var stop = s.Chains.FirstOrDefault(c => c.Skill == skill && c.Language == language)?.Stops.FirstOrDefault(x => x.SourceId == sourceId);
            if (stop is null) return false;
            change(stop);
            return true;
        });
        return found ? Done(actor, "changed", words) : RegistryOperationResult.Failure("The route of " + skill + " has no stop " + sourceId + ".");
    }

    /// <summary>Every variant of a language shares the route of its primary language: "en-GB" is "en".</summary>
    private static string? Primary(string? language) =>
        string.IsNullOrWhiteSpace(language) ? null : Vocabulary.PrimaryLanguage(language) ?? language.Trim();

    // ---- Keys -------------------------------------------------------------------------

    /// <summary>
    /// Saves a source's key. A built-in source's key is changed by an agent only with fullAccess;
    /// without applyChanges the key is only checked.
    /// </summary>
    public async Task<RegistryOperationResult> SetApiKeyAsync(string sourceId, string key, string actor, bool fullAccess = false, bool applyChanges = true)
    {
        // A null key becomes empty and is rejected with the others.
        key = key?.Trim() ?? "";
        // Example: "sk abc" fails because of its inner space; a key longer than 4096 characters
        // fails too.
        if (key.Length == 0 || key.Length > 4096 || key.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
            return RegistryOperationResult.Failure("The key must be one line without spaces.");
        // The permission check runs after the format check, so a malformed key is reported first.
        var check = CanSetApiKey(sourceId, actor, fullAccess);
        // Without applyChanges the permission check's own success result is returned.
        if (!check.Ok || !applyChanges) return check;
        var setting = _store.Read(s => s.Source(sourceId));
        // Cannot be null here: CanSetApiKey already failed for sources that take no key. A missing
        // setting stands in as a bare built-in setting with just the id.
        var name = SecretName(setting ?? new SourceSetting { Id = sourceId })!;
        // The secret write runs on a pool thread. Only the three listed exception types become a
        // failure result; any other propagates to the caller.
        try { await Task.Run(() => _secrets.Set(name, key)).ConfigureAwait(false); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return RegistryOperationResult.Failure("The key could not be saved: " + error.Message);
        }
        return Done(actor, "changed", "Saved the API key of " + (setting?.Label ?? setting?.Model ?? sourceId), sourceId);
    }

    /// <summary>Whether this actor may save a key for the source, before any key is asked for.</summary>
    public RegistryOperationResult CanSetApiKey(string sourceId, string actor, bool fullAccess)
    {
        // The permission check itself does not look at the key.
        var setting = _store.Read(s => s.Source(sourceId));
        // A missing setting and a switch-only setting both count as built-in.
        var builtIn = setting?.Kind is null;
        if (builtIn && !IsKnown(sourceId)) return RegistryOperationResult.Failure("The wallet has no source " + sourceId + ".");
        // Local runtimes, agent sources and every built-in source except the built-in speech one
        // take no key.
        if (SecretName(setting ?? new SourceSetting { Id = sourceId }) is null)
            return RegistryOperationResult.Failure("This source takes no API key.");
        // Only an actor string exactly equal to Visitor is exempt; keys of added sources may be
        // set by any actor.
        if (builtIn && actor != Visitor && !fullAccess)
            return RegistryOperationResult.Failure("The key of a built-in source can be changed only with Full access.");
        return RegistryOperationResult.Success("The key can be saved.", sourceId);
    }

    // ---- Tests ------------------------------------------------------------------------

    /// <summary>
    /// Tests a saved source. With capability, one tiny call through its skill (a short question,
    /// or a second of silence for speech); without, only whether it says it is ready.
    /// </summary>
    public Task<RegistryTestResult> TestSourceAsync(string id, bool capability = false, string? apiKey = null, CancellationToken ct = default)
    {
        var setting = _store.Read(s => s.Source(id));
        // A built-in id, or one with no setting at all, is tested through the live source,
        // searching text first and then speech.
        if (setting?.Kind is null)
        {
            // A built-in source that is not built at the moment, for example because it is off, is
            // reported as unknown.
            object? live = (object?)_text().FirstOrDefault(x => x.Id == id) ?? _speech().FirstOrDefault(x => x.Id == id);
            return live is null
                ? Task.FromResult(new RegistryTestResult(false, "The wallet has no source " + id + "."))
                : RunTestAsync(live, capability, ct);
        }
        // The policy for agent-added local sources: the wallet does not contact one until the
        // visitor has confirmed its address.
        if (setting.AddedByAgent && !setting.EndpointConfirmed && LocalKinds.Contains(setting.Kind))
            return Task.FromResult(new RegistryTestResult(false, "The visitor has not confirmed this source's endpoint yet, so the wallet does not contact it."));
        // Builds a fresh source from the setting instead of reusing the live one, so a key to try
        // can be passed.
        return TestSettingAsync(setting, capability, apiKey, ct);
    }

    /// <summary>Tests what the add-model window holds, before anything is saved.</summary>
    public Task<RegistryTestResult> TestDraftAsync(SourceDraft draft, bool capability = false, string? apiKey = null, CancellationToken ct = default)
    {
        // Shape runs as for the visitor, so a draft that AddSource would reject fails the test the
        // same way.
        var setting = FromDraft(draft);
        if (Shape(setting, false) is { } problem) return Task.FromResult(new RegistryTestResult(false, problem));
        // The draft is what the visitor typed and is never stored, so it counts as confirmed for
        // this test.
        setting.EndpointConfirmed = true;
        return TestSettingAsync(setting, capability, apiKey, ct);
    }

    private Task<RegistryTestResult> TestSettingAsync(SourceSetting setting, bool capability, string? apiKey, CancellationToken ct)
    {
        // Held as object because text and speech sources share no common type here.
        object? source;
        try
        {
            // A blank apiKey becomes null so the saved key is used; speech sources are built
            // without a key to try.
            source = setting.Skills.Contains(Router.SpeechSkill) ? _createSpeech(setting) : _createText(setting, string.IsNullOrWhiteSpace(apiKey) ? null : apiKey);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or UriFormatException)
        {
            return Task.FromResult(new RegistryTestResult(false, "The source cannot be built: " + error.Message));
        }
        // A factory returning null means the setting lacks what the source needs.
        return source is null
            ? Task.FromResult(new RegistryTestResult(false, "This source setting is incomplete."))
            : RunTestAsync(source, capability, ct);
    }

    private static async Task<RegistryTestResult> RunTestAsync(object source, bool capability, CancellationToken ct)
    {
        // The cast is valid because only text or speech sources reach this method.
        var facts = source is ISpeechSource s ? Facts(s)! : Facts((ITextSource)source)!;
        // A readiness test only reads the reported state and makes no call.
        if (!capability)
            return facts.State == SourceState.Ready
                ? new RegistryTestResult(true, facts.Name + " is ready.")
                : new RegistryTestResult(false, facts.Name + ": " + facts.StateText);
        var clock = Stopwatch.StartNew();
        // Linked so that either the caller's token or the 90-second limit ends the call.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(90));
        try
        {
            // Speech gets one second of silence: a zeroed buffer of Wav.SampleRate samples. Text
            // gets one short user prompt with a small limit.
            var answer = source is ISpeechSource speech
                ? (await speech.TranscribeAsync(new float[Wav.SampleRate], null, timeout.Token).ConfigureAwait(false)).Text
                : (await ((ITextSource)source).GenerateAsync(new TextRequest([new ChatMessage("user", "Reply with one short friendly sentence.")], 64),
                    timeout.Token).ConfigureAwait(false)).Text;
            // The latency is measured from just before the linked token was made until the answer
            // arrived.
            return new RegistryTestResult(true, "It works: " + facts.Name + " answered in " + clock.ElapsedMilliseconds + " ms.",
                answer.Trim(), clock.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RegistryTestResult(false, facts.Name + " did not answer within 90 seconds.", null, clock.ElapsedMilliseconds);
        }
        catch (Exception error) when (error is not OperationCanceledException and not OutOfMemoryException)
        {
            return new RegistryTestResult(false, facts.Name + " did not answer: " + error.Message, null, clock.ElapsedMilliseconds);
        }
    }

    // ---- Helpers ----------------------------------------------------------------------

    private sealed record LiveFacts(string Id, string Name, string Runs, string ProviderKind, IReadOnlyList<string>? Languages, bool Paid, SourceState State, string StateText);

    /// <summary>
    /// Two overloads copy the same members from text and speech sources into one record, so the
    /// code above handles both alike.
    /// </summary>
    private static LiveFacts? Facts(ITextSource? s) => s is null ? null : new(s.Id, s.Name, s.Runs, s.ProviderKind, s.Languages, s.Paid, s.State, s.StateText);

    private static LiveFacts? Facts(ISpeechSource? s) => s is null ? null : new(s.Id, s.Name, s.Runs, s.ProviderKind, s.Languages, s.Paid, s.State, s.StateText);

    /// <summary>NeedsKey reads "needs-key".</summary>
    private static string StateName(SourceState state) =>
        string.Concat(state.ToString().Select((c, i) => char.IsUpper(c) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(c) : c.ToString()));

    /// <summary>
    /// Used only when no live source exists. Example: an OpenRouter source runs on an "api-key",
    /// while a runtime at a loopback address runs on "this-device".
    /// </summary>
    private static string RunsOf(SourceSetting s) => s.Kind switch
    {
        "openrouter" or "api" => "api-key",
        "agent" => "this-device",
        _ => EndpointPolicy.Check(Effective(s), false).IsLoopback ? "this-device" : "another computer",
    };

    /// <summary>The key's name in the secret store, or null for a source that takes no key.</summary>
    private static string? SecretName(SourceSetting s) => s.Kind switch
    {
        null => s.Id == Router.BuiltInSpeech ? "openrouter" : null,
        "openrouter" => string.IsNullOrWhiteSpace(s.SecretRef) ? "openrouter" : s.SecretRef,
        "api" => string.IsNullOrWhiteSpace(s.SecretRef) ? ApiServices.SecretName(s.Service ?? "", s.Endpoint) : s.SecretRef,
        _ => null,
    };

    /// <summary>
    /// True for any saved setting, switch-only ones included, and for any source built now.
    /// </summary>
    private bool IsKnown(string id) => _store.Read(s => s.Source(id)) is not null
        || _text().Any(x => x.Id == id) || _speech().Any(x => x.Id == id);

    /// <summary>The address a source is reached at: its own, or its kind's default.</summary>
    private static string Effective(SourceSetting s) => s.Endpoint?.Trim() is { Length: > 0 } given ? given : s.Kind switch
    {
        "lmstudio" => "http://127.0.0.1:1234/v1",
        "ollama" => "http://127.0.0.1:11434",
        "api" => ApiServices.Find(s.Service)?.BaseUrl ?? "",
        _ => "",
    };

    /// <summary>
    /// Id is left unset for Shape to derive; missing skills become an empty list, which Shape turns
    /// into text.
    /// </summary>
    private static SourceSetting FromDraft(SourceDraft d) => new()
    {
        Kind = d.Kind,
        Model = d.Model,
        Endpoint = d.Endpoint,
        Skills = d.Skills?.ToList() ?? [],
        Languages = d.Languages?.ToList(),
        Label = d.Label,
        Service = d.Service,
    };

    /// <summary>
    /// Fields that are null in the update keep their old values, so an update cannot clear a field.
    /// Service is not among the fields that can change.
    /// </summary>
    private static SourceSetting Apply(SourceSetting before, SourceUpdate u)
    {
        // The JSON round trip gives a separate object, so changes to next leave before and the
        // stored setting untouched until Replace writes it.
        var next = System.Text.Json.JsonSerializer.Deserialize<SourceSetting>(System.Text.Json.JsonSerializer.Serialize(before))!;
        if (u.Kind is not null) next.Kind = u.Kind;
        if (u.Model is not null) next.Model = u.Model;
        if (u.Endpoint is not null) next.Endpoint = u.Endpoint;
        if (u.Skills is not null) next.Skills = u.Skills.ToList();
        if (u.Languages is not null) next.Languages = u.Languages.ToList();
        if (u.Label is not null) next.Label = u.Label;
        return next;
    }

    /// <summary>
    /// Returns why the source cannot be edited, or null, with the saved setting in the out
    /// parameter.
    /// </summary>
    private string? Editable(string id, out SourceSetting? setting)
    {
        setting = _store.Snapshot().Source(id);
        if (setting is null) return IsKnown(id) ? "A built-in source cannot be edited." : "The wallet has no source " + id + ".";
        if (setting.Kind is null) return "A built-in source cannot be edited.";
        if (setting.Kind == "agent") return "An agent source is changed in My agents.";
        return null;
    }

    /// <summary>
    /// Checks and tidies a setting and gives it its id; returns what is wrong, or null. Agents may
    /// add models in runtimes and on OpenRouter, the visitor API services too.
    /// </summary>
    private static string? Shape(SourceSetting s, bool fromAgent)
    {
        // The normalized kind is written back, so the rest of the method and the saved setting see
        // it trimmed and in lowercase.
        var kind = s.Kind = s.Kind?.Trim().ToLowerInvariant();
        // Agents may not add API-service sources; the visitor may.
        string[] kinds = fromAgent ? [.. LocalKinds, "openrouter"] : [.. LocalKinds, "openrouter", ApiServices.Kind];
        if (kind is null || !kinds.Contains(kind)) return "The kind must be one of " + string.Join(", ", kinds) + ".";
        if (string.IsNullOrWhiteSpace(s.Model)) return "The source needs a model id.";
        s.Model = s.Model.Trim();
        // Example: [" text.generate ", "text.generate", ""] becomes ["text.generate"].
        s.Skills = s.Skills.Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToList();
        if (s.Skills.Count == 0) s.Skills.Add(Router.TextSkill);
        if (s.Skills.Count != 1 || !Skills.Contains(s.Skills[0]))
            return "A source serves one skill: text.generate or audio.transcribe. Add the same model twice to serve both.";
        var skill = s.Skills[0];
        // OpenRouter and API services can serve only text.
        if (skill == Router.SpeechSkill && !LocalKinds.Contains(kind)) return "Only a model in a runtime can be a speech source.";
        if (s.Languages is not null)
        {
            // Each tag is folded to its primary language. Example: ["en-GB", "en", "de"] becomes
            // ["en", "de"], and an empty list becomes null, meaning any language.
            var languages = s.Languages.Select(Vocabulary.PrimaryLanguage).ToList();
            if (languages.Any(l => l is null)) return "Languages are two- or three-letter tags such as en or de.";
            s.Languages = languages.Count == 0 ? null : languages.Distinct().ToList()!;
        }
        s.Label = SourceLabels.Clean(s.Label);
        s.Endpoint = string.IsNullOrWhiteSpace(s.Endpoint) ? null : s.Endpoint.Trim();
        // Whatever endpoint was given, OpenRouter sources always use this one.
        if (kind == "openrouter") s.Endpoint = "https://openrouter.ai/api/v1";
        if (kind == ApiServices.Kind)
        {
            s.Service = s.Service?.Trim().ToLowerInvariant();
            // Either a service the list knows, or the custom service with an address of its own.
            if (ApiServices.Find(s.Service) is null && !(s.Service == ApiServices.Custom && s.Endpoint is not null))
                return "Pick an API service, or give the address of another one.";
        }
        if (kind == "openai-compatible" && s.Endpoint is null) return "An openai-compatible source needs its endpoint.";
        // Checks the effective address, so a kind's default address is checked too when none was
        // given.
        var check = EndpointPolicy.Check(Effective(s), false);
        if (!check.Allowed) return check.Message;
        // The id comes from the kind, model and endpoint, so editing any of them can change the
        // id; Replace moves the references when it does.
        s.Id = kind switch
        {
            "openrouter" => "openrouter:" + s.Model,
            "api" => SourceIds.Api(s.Service!, s.Model, s.Endpoint),
            _ => SourceIds.OpenAiCompatible(kind, s.Model, s.Endpoint, skill),
        };
        return null;
    }

    /// <summary>
    /// Asks the visitor when an agent's address needs it and records what they confirmed; returns
    /// why the source may not be saved, or null.
    /// </summary>
    private async Task<string?> ConfirmEndpointAsync(SourceSetting setting, string agent, IEndpointConfirmationUi confirm, CancellationToken ct)
    {
        // Only runtime kinds need confirming; other kinds pass without a prompt and are left
        // unmarked.
        if (!LocalKinds.Contains(setting.Kind)) return null;
        // The assessment resolves the host through _resolve; the visitor is asked only when it
        // says so.
        var assessment = await EndpointPolicy.AssessAsync(Effective(setting), true, _resolve, ct).ConfigureAwait(false);
        if (!assessment.Allowed) return assessment.Message;
        if (assessment.NeedsConfirmation)
        {
            var request = new EndpointConfirmationRequest(agent, Effective(setting), setting.Model ?? "", setting.Label ?? setting.Model ?? "")
            {
                CanonicalEndpoint = assessment.CanonicalEndpoint ?? Effective(setting),
                Warning = assessment.Warning,
                ResolvedAddresses = assessment.ResolvedAddresses,
                AddressClass = assessment.AddressClass,
                ContainsNonAsciiHost = assessment.ContainsNonAsciiHost,
                IsLoopback = assessment.IsLoopback,
            };
            try
            {
                if (!await confirm.ConfirmEndpointAsync(request, ct).ConfigureAwait(false))
                    return "The visitor did not confirm " + request.CanonicalEndpoint + ".";
            }
            catch (RegistryPromptBusyException busy) { return busy.Message; }
        }
        // Recorded even when no prompt was needed, so the setting keeps the addresses and address
        // class that were assessed.
        setting.EndpointConfirmed = true;
        setting.ConfirmedAddresses = assessment.ResolvedAddresses.ToList();
        setting.ConfirmedAddressClass = assessment.AddressClass;
        return null;
    }

    private RegistryOperationResult Insert(SourceSetting setting, string actor)
    {
        // The presence check is repeated inside the update, so a source added since the earlier
        // check is not duplicated.
        var added = _store.UpdateIfChanged(s =>
        {
            if (s.Source(setting.Id) is not null) return false;
            s.Sources.Add(setting);
            // A new source takes its route stops as the start gives them.
            Router.EnsureTextChainFromSettings(s);
            // Both the text and the speech route are brought up to date whichever skill the new
            // source serves.
            Router.EnsureSpeechChainFromSettings(s);
            return true;
        });
        // A false result from the update means the id was already taken.
        return added
            ? Done(actor, "added", "Added " + (setting.Label ?? setting.Model) + " (" + setting.Id + ")", setting.Id)
            : RegistryOperationResult.Failure("The wallet already has this source: " + setting.Id + ".");
    }

    /// <summary>
    /// Puts the edited setting in place of the old one; a new id carries the route stops and site models
    /// with it, and takes the stops of a route it now serves.
    /// </summary>
    private RegistryOperationResult Replace(string oldId, SourceSetting next, string actor)
    {
        // Filled inside the update lambda and read after it to choose the result.
        string? problem = null;
        _store.UpdateIfChanged(s =>
        {
            // Only an added setting can be replaced; a switch-only setting with the same id is
            // ignored.
            var at = s.Sources.FindIndex(x => x.Id == oldId && x.Kind is not null);
            if (at < 0) problem = "The wallet has no source " + oldId + ".";
            else if (next.Id != oldId && s.Source(next.Id) is not null) problem = "The wallet already has this source: " + next.Id + ".";
            if (problem is not null) return false;
            s.Sources[at] = next;
            // With the same id, routes and sites still point to the right source.
            if (next.Id == oldId) return true;
            // Route stops and site model lists move to the new id, so they keep their place
            // instead of being dropped.
            foreach (var stop in s.Chains.SelectMany(c => c.Stops).Where(x => x.SourceId == oldId)) stop.SourceId = next.Id;
            foreach (var models in s.Sites.SelectMany(x => x.Models))
                models.SourceIds = models.SourceIds.Select(x => x == oldId ? next.Id : x).ToList();
            // The routes are brought up to date, so a source that now serves another skill gets
            // its stop there.
            Router.EnsureTextChainFromSettings(s);
            Router.EnsureSpeechChainFromSettings(s);
            return true;
        });
        return problem is not null
            ? RegistryOperationResult.Failure(problem)
            : Done(actor, "changed", "Changed " + (next.Label ?? next.Model) + (next.Id == oldId ? "" : " (now " + next.Id + ")"), next.Id);
    }

    /// <summary>
    /// Every successful change ends here: the activity entry is added first, then Changed is
    /// raised, and the success message is the change with a period.
    /// </summary>
    private RegistryOperationResult Done(string actor, string outcome, string change, string? id = null)
    {
        _activity.Add(new ActivityEntry { Origin = "wallet", Kind = "change", Outcome = outcome, Actor = actor, Change = change });
        Changed?.Invoke(change);
        return RegistryOperationResult.Success(change + ".", id);
    }
}
