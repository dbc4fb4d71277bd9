using System.Diagnostics;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine : IOwnCalls
{
    /// <summary>What the model of a source is known to do; null for a source the wallet does not have.</summary>
    public ModelFacts? FactsOfSource(string id)
    {
        var setting = _store.Read(s => s.Source(id));
        return setting == null ? null : FactsOf(setting, _textSources.FirstOrDefault(t => t.Id == id));
    }

    /// <summary>The visitor changed what a source's model reads or makes: sites see their models anew.</summary>
    public void SourcePropertiesChanged()
    {
        var settings = _store.Snapshot();
        // A granted picture model that no longer draws leaves the site's open sessions with its next session.
        foreach (var origin in _sessions.Values.Select(s => s.Origin).Distinct().ToList())
            if (settings.Site(origin) is { } site && site.Models.Any(m => m.SourceIds.Any(id =>
                    settings.Source(id) is { } s && !Offers(null, s, m.Skill))))
                EndSessions(origin);
        SitesChanged?.Invoke();
    }

    /// <summary>Whether the source writes text the wallet can hand a site.</summary>
    public bool ServesText(string id)
    {
        if (_textSources.FirstOrDefault(t => t.Id == id) is not { } source || (source as ITextRefusal)?.RefusesText != null) return false;
        return _store.Read(s => s.Source(id)) is not { } setting || Offers(null, setting, "text.generate");
    }

    /// <summary>Whether the source can draw for a site.</summary>
    public bool ServesPictures(string id) =>
        _textSources.FirstOrDefault(t => t.Id == id) is IImageSource
        && _store.Read(s => s.Source(id)) is { } setting && Offers(null, setting, "image.generate");

    public bool HasOpenRouterKey() => _secrets?.Has("openrouter") == true;

    /// <summary>One line per model a site was given for a skill that cannot serve it now: gone, off, not ready or not fitting.</summary>
    public IReadOnlyDictionary<string, string> SiteModelNotes(string origin, string skill)
    {
        var settings = _store.Snapshot();
        var notes = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var id in settings.Site(origin)?.ModelsFor(skill)?.SourceIds ?? [])
        {
            var source = _textSources.FirstOrDefault(t => t.Id == id);
            var note = settings.Source(id) is not { } setting ? "removed from My models"
                : !setting.Enabled ? "turned off"
                : source == null ? "not set up on this computer"
                : source.State != SourceState.Ready ? source.StateText
                : !Offers(null, setting, skill) ? (skill == "image.generate" ? "does not draw pictures" : "does not write text")
                : null;
            if (note != null) notes[id] = note;
        }
        return notes;
    }

    /// <summary>
    /// OpenRouter models the visitor does not have yet, for the consent panel's search: each as a choice
    /// keyed by the source id it gets when the visitor allows it.
    /// </summary>
    public IReadOnlyList<ModelChoice> SearchNewModels(string query, RequestedModels spec, CatalogFilter filter, int limit, string skill)
    {
        var have = _store.Read(s => s.Sources.Select(x => x.Id).ToHashSet(StringComparer.Ordinal));
        var ready = HasOpenRouterKey();
        var choices = new List<ModelChoice>();
        foreach (var model in Catalog.Search(query, filter, limit, skill))
        {
            var key = "openrouter:" + model.Id;
            if (have.Contains(key)) continue;
            var facts = new ModelFacts(model.InputModalities, model.OutputModalities,
                model.ContextLength > 0 ? model.ContextLength / 1000 : null, null, OpenRouter: true);
            var fit = ModelFit.Evaluate(facts, model.Canonical, skill, spec);
            if (!fit.Offered(ModelFit.DropsOnMismatch(spec, facts))) continue;
            var role = ModelFit.Role(spec, model.Canonical);
            choices.Add(new ModelChoice(key, ModelNames.Display(model.Id, model.Name), ModelFit.Place(null),
                model.Free ? "free" : model.TypicalAnswerCost is { } cost ? "about " + Money.Show(cost) + " an answer" : "paid",
                fit.Fits && role != ModelRole.Optional ? FitState.Perfect : fit.State, ModelFit.Marks(fit),
                ready ? "added to My models when you allow" : "needs your OpenRouter key", ready, role, false, model.Canonical));
        }
        return choices;
    }

    // ---- The wallet's own calls (Everywhere) --------------------------------------------

    /// <summary>
    /// A session for the wallet's own calls: the text and speech routes, under Everywhere's paid
    /// setting, the wallet's daily limits and the default budget.
    /// </summary>
    private GrantSession OwnSession()
    {
        var settings = _store.Snapshot();
        var manifest = new JsonObject
        {
            ["calrizo"] = "1",
            ["skills"] = new JsonObject { ["text.generate"] = new JsonObject(), [Router.SpeechSkill] = new JsonObject() },
            ["purpose"] = new JsonObject { ["summary"] = "Everywhere: dictation and the check of selected text" },
        };
        return new GrantSession
        {
            Id = "own",
            Origin = OwnOrigin,
            Manifest = RequestedManifest.From(manifest),
            Skills = new HashSet<string>(["text.generate", Router.SpeechSkill], StringComparer.Ordinal),
            Models = new Dictionary<string, IReadOnlyList<GrantedModel>>(),
            ExpiresAt = Now + SessionLength,
            Budget = Money.Parse(settings.Limits.DefaultSessionBudget, 0.20m),
            Limits = TextLimits.For(null, settings.Limits),
        };
    }

    /// <summary>The wallet's route for the skill; without Everywhere's paid setting, its paid sources are left out.</summary>
    private SkillChain OwnChain(string skill, string? language)
    {
        var settings = _store.Snapshot();
        var chain = ChainFor(settings, skill, language);
        if (settings.Everywhere.AllowPaid) return chain;
        var paid = _speechSources.Where(s => s.Paid).Select(s => s.Id).Concat(_textSources.Where(s => s.Paid).Select(s => s.Id)).ToHashSet(StringComparer.Ordinal);
        return new SkillChain { Skill = chain.Skill, Language = chain.Language, Stops = chain.Stops.Where(s => !paid.Contains(s.SourceId)).ToList() };
    }

    private SiteRecord OwnSite() => _store.Read(s => new SiteRecord
    {
        Origin = OwnOrigin,
        Status = SiteStatus.Allowed,
        PaidAllowed = s.Everywhere.PaidWithoutAsking,
        TrustAgentRequests = true,
    });

    public async Task<OwnResult> TranscribeAsync(float[] samples, string? language, CancellationToken ct)
    {
        var entry = new ActivityEntry { Origin = OwnOrigin, Kind = "call", Skill = Router.SpeechSkill, Language = language };
        var clip = new WavClip(samples);
        entry.ClipSeconds = Math.Round(clip.Seconds, 1);
        if (samples.Length == 0)
        {
            FailedObject(entry, "invalid", "nothing was recorded");
            return OwnResult.Failure(PlainOwnFailure(Router.SpeechSkill, entry, language));
        }
        return await OwnAsync(entry, language, (session, site, hold, day, started) =>
            TranscribeAsync(session, Router.SpeechSkill, clip, clip.Seconds, site, hold, day.SitePerDay, day.WalletPerDay,
                entry, started, ct, language, OwnChain(Router.SpeechSkill, language)), ct).ConfigureAwait(false);
    }

    public async Task<OwnResult> GenerateAsync(IReadOnlyList<ChatMessage> messages, CancellationToken ct)
    {
        var entry = new ActivityEntry { Origin = OwnOrigin, Kind = "call", Skill = "text.generate" };
        return await OwnAsync(entry, null, async (session, site, hold, day, started) =>
        {
            var limits = session.Limits ?? TextLimits.Defaults;
            var chars = messages.Sum(m => m.Content.Length);
            if (chars > limits.InputChars)
                return Failed(entry, "invalid", "text too long for the wallet: at most " + limits.InputChars + " characters", null, "limit");
            var request = new TextRequest(messages, limits.AnswerTokens);
            var chain = OwnChain("text.generate", null);
            var callsPerDay = _store.Read(s => s.Limits.SiteCallsPerDay);
            return await RouteTextAsync(entry, session, site, request, chain, [], callsPerDay, day, hold, started, ct).ConfigureAwait(false);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Runs one own call within the day's calls and money, and puts its answer in plain words.</summary>
    private async Task<OwnResult> OwnAsync(ActivityEntry entry, string? language,
        Func<GrantSession, SiteRecord, DailyHold, DayLimits, long, Task<JsonNode>> call, CancellationToken ct)
    {
        var started = Stopwatch.GetTimestamp();
        var session = OwnSession();
        var site = OwnSite();
        var limits = _store.Read(s => s.Limits);
        var hold = new DailyHold(OwnOrigin);
        JsonNode answer;
        if (!HoldCall(hold, limits.SiteCallsPerDay))
            answer = Failed(entry, "limit", "calls per day");
        else
        {
            try
            {
                // The wallet's own calls have no site of their own: only the wallet's money per day holds them.
                answer = await call(session, site, hold, new DayLimits(decimal.MaxValue, Money.Parse(limits.WalletPerDay, 1.00m)),
                    started).ConfigureAwait(false);
            }
            finally { ReleaseDaily(hold); }
        }
        return answer["ok"]?.GetValue<bool>() == true
            ? OwnResult.Success(answer["output"]?["text"]?.GetValue<string>() ?? "")
            : OwnResult.Failure(PlainOwnFailure(entry.Skill ?? "text.generate", entry, language));
    }
}
