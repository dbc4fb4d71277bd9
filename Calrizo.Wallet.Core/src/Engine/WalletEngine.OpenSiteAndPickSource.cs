/*
 * Records a site's consent and picks the source that will serve a speech or text request.
 * OpenSiteCore gets a consent answer, which is either pinned, rebuilt quietly from the stored
 * record, or asked for. It registers the origin with the chosen sources, splits the rows into
 * offered and left-off skills, and writes everything into the site record inside one settings
 * mutation before passing budgets to the chosen sources. PickSource and PickTextSource follow the
 * same path: read a settings snapshot, keep the chain's enabled stops in locale order, optionally
 * cut them by the site's geo rule, then let Serving.Reach try them with a warm-up callback.
 */
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine
{
    /// <summary>
    /// Returns an empty answer, keeping showNames, when consent yields nothing. Otherwise it
    /// returns the applied answer after the stored record has been updated.
    /// </summary>
    async Task<ConsentAnswer> OpenSiteCore(
        string origin, RequestedManifest manifest,
        bool? showNames, bool quiet, ConsentAnswer? pinned)
    {
        var allowed = _settings.Read(
            s => s.Site(origin)?.Status == SiteStatus.Allowed);
        var site = _settings.Read(
            s => s.Site(origin) is { } a ? Copy(a) : null);

        // A pinned answer wins. The stored record is reused without prompting only when quiet is
        // set, the site is already Allowed and a record exists. Every other case prompts.
        var answer = pinned != null
            ? Copy(pinned)
            : quiet && allowed && site != null
                ? AnswerFor(site, manifest)
                : AskConsent(origin, manifest, site);
        if (answer == null) return new ConsentAnswer(
            [], [], 0, false, [], showNames);

        var chosenSettings = _settings.Read(s => s);
        // Only the first agent id that IsAgentId accepts registers the origin, through each source
        // whose Id matches it. Each answer id that IsAgentId rejects registers directly.
        var chosenAgents = answer.Agents
            .Where(id => IsAgentId(chosenSettings, id))
            .ToList();
        if (chosenAgents.Count > 0)
        {
            foreach (var src in chosenSettings.Sources
                        .Where(s => s.Id == chosenAgents[0]))
                Source(src.Id).Register(origin);
        }
        foreach (var id in answer.Agents
                .Where(id => !chosenAgents.Contains(id)))
            Source(id).Register(origin);

        var unservedModels = new List<string>();
        var chosenModels = new Dictionary<string, List<string>>(
            StringComparer.Ordinal);
        // Rows without models, rows that cannot serve and rows the user left off get no model
        // choice.
        foreach (var row in answer.Rows
                    .Where(r => r.Models != null && r.CanServe &&
                                !answer.LeftOff.Contains(r.Skill)))
        {
            var modelIds = row.Models
                .Select(id => ModelIdOf(chosenSettings.Sources
                    .First(s => s.Id == id)))
                .ToList();
            var first = row.Models.First();
            var refresh = Source(first).ListRefreshable();
            // An empty refreshable list means no restriction. Otherwise the first model id must
            // appear in it or the skill becomes unserved. For example, refresh [m1, m2] with
            // modelIds[0] m3 marks the skill unserved.
            if (refresh.Count > 0 &&
                !refresh.Contains(modelIds[0]))
            {
                unservedModels.Add(row.Skill);
                continue;
            }
            // Only the first listed source is stored for the skill.
            chosenModels[row.Skill] = [first];
        }

        // offered and leftOff use complementary conditions, so every row lands in exactly one of
        // them.
        var offered = answer.Rows
            .Where(r => r.CanServe &&
                        !answer.LeftOff.Contains(r.Skill) &&
                        !unservedModels.Contains(r.Skill))
            .Select(r => r.Skill)
            .ToList();
        var leftOff = answer.Rows
            .Where(r => !r.CanServe ||
                        answer.LeftOff.Contains(r.Skill) ||
                        unservedModels.Contains(r.Skill))
            .Select(r => r.Skill)
            .ToList();
        var decided = DateTimeOffset.Now;
        var acceptedGoal = answer.AcceptedGoal;
        var wantedLimits = answer.WantedLimits;
        List<string> skills = [];

        void Fold(SiteRecord r)
        {
            // Skills granted earlier carry over only while the record is Allowed. A record in any
            // other status starts from an empty list.
            var had = r.Status == SiteStatus.Allowed
                ? r.Skills
                : new List<string>();
            // Example: had [b, c], offered [a] and leftOff [c] give [a, b]. The ordinal sort keeps
            // the stored order independent of input order.
            r.Skills = had
                .Union(offered)
                .Except(leftOff)
                .Distinct()
                .OrderBy(x => x, StringComparer.Ordinal)
                .ToList();
            r.Status = SiteStatus.Allowed;
            r.Budget = Money.ToSpec(answer.Budget);
            r.AutoDecide = answer.AutoDecide;
            (r.ExpectedCost, r.Summary, r.Privacy, r.Languages) =
                (manifest.ExpectedPerSession is { } exp
                     ? Money.ToSpec(exp) : null,
                 manifest.Summary, manifest.Privacy,
                 manifest.Skills
                         .SelectMany(k => k.Languages)
                         .Distinct().ToList());
            // Opening the site resets the quiet counter and clears any pause. decided is taken
            // once, so every field written here shares one timestamp.
            r.QuietRequests = 0;
            r.DecidedAt = decided;
            r.Paused = false;
            r.PausedAt = null;
            r.PauseReason = null;
            // Entries for skills not chosen in this call stay as they were. Chosen skills get
            // their source list replaced and their Ask taken from the manifest, with an empty Ask
            // stored as null.
            foreach (var (skill, ids) in chosenModels)
            {
                var m = r.ModelsFor(skill);
                if (m == null)
                {
                    m = new SiteModels { Skill = skill };
                    r.Models.Add(m);
                }
                m.SourceIds = ids;
                m.Ask = manifest.Skill(skill)?.Models?.Ask is
                    { Length: > 0 } a ? a : null;
            }
            r.ShowModelNames = answer.ShowNames;
            // A null goal leaves the earlier agent-purpose decision unchanged.
            if (acceptedGoal != null)
                r.AgentPurposeOk = acceptedGoal;

            // Each null limit keeps the record's current value. For example, InputChars null and
            // AnswerTokens 500 change only TextAnswerTokens.
            if (wantedLimits is { } d)
            {
                (r.TextInputChars, r.TextAnswerTokens,
                 r.TextCallSeconds, r.ParallelCalls,
                 r.CallsPerMinute) =
                    (d.InputChars ?? r.TextInputChars,
                     d.AnswerTokens ?? r.TextAnswerTokens,
                     d.CallSeconds ?? r.TextCallSeconds,
                     d.ParallelCalls ?? r.ParallelCalls,
                     d.CallsPerMinute ?? r.CallsPerMinute);
            }

            r.Asked = AskOf(manifest.Limits);
        }

        IReadOnlyList<string> dropped = [];
        // Fold runs inside the mutation, so the record is read and rewritten in the same step.
        // skills is captured there for the budget loop below.
        _settings.Mutate(s =>
        {
            var r = Site(s, origin);
            Fold(r);
            skills = r.Skills;
            dropped = DropLinkDecisions(origin);
        });

        // Budgets go only to stored skills that got a model in this call, always to the first
        // source id chosen for each.
        foreach (var skill in skills)
            if (chosenModels.TryGetValue(skill, out var ids))
                Source(ids[0]).AcceptBudget(
                    origin, skill, answer.Budget, AnswerToken);
        return answer;
    }

    /// <summary>
    /// Streaming speech. The chain is filtered to reachable sources
    /// and ordered by the caller's locale preference.
    /// </summary>
    internal async Task<(ISpeechSource Source, Route Trip)>
        PickSource(
            string origin, string request, double? minimumQuality,
            CancellationToken ct)
    {
        // Skill and model are derived from the request before Geo.Strip rewrites it. The language
        // hint later comes from the rewritten text.
        var skill = GeoSkill(origin, request);
        var model = ModelOf(origin, request);
        var settings = _settings.Read(s => s);
        var site = Site(settings, origin);
        var geo = GeoOf(site);
        request = Geo.Strip(request);
        var chain = Chain(settings, origin, model, skill);
        var route = new Route();
        bool usable(string id) => IsEnabled(settings, id);
        int indexOf(ISpeechSource s) =>
            chain.Stops.FindIndex(x => x.SourceId == s.Id);
        var preference = LocalePreference(origin);
        // Only stops whose source is enabled in this snapshot are passed on, already ordered by
        // the origin's locale preference.
        var steps = await OrderCandidates(
                        chain.Ordered(preference, settings)
                             .Where(x => usable(x.SourceId)),
                        preference);

        // With a geo rule, Geo.Cut keeps the permitted steps and returns its own route, which
        // replaces the empty one.
        if (geo != null)
        {
            var (kept, trip) = Geo.Cut(
                steps, geo, Serving,
                (s, why) => route.Add(
                    indexOf((ISpeechSource)s),
                    ((ISpeechSource)s).Name + ": " + why));
            route = trip;
            steps = [.. kept];
        }

        async Task Warm(IReadOnlyList<RouteStep> steps,
                        string? language)
        {
            foreach (var step in steps)
            {
                // Sources that are not Ready are skipped. The first Ready source that cannot warm
                // ends warming, and so does one still Ready after WarmOnce. One that throws, apart
                // from OutOfMemoryException, or stops being Ready lets the next step be tried.
                if (step.Source.State != SourceState.Ready) continue;
                if (step.Source is not IWarmable warmable) return;
                try
                {
                    await WarmOnce(step.Source.Id,
                                   () => warmable.WarmAsync(language))
                          .ConfigureAwait(false);
                    if (step.Source.State == SourceState.Ready)
                        return;
                }
                catch (Exception e) when (e is not OutOfMemoryException) { }
            }
        }

        // A null or empty request gives the warm-up no language hint.
        var language = request is { Length: > 0 } r
            ? LanguageOf(r) : null;
        // The identity selector hands the steps to Reach unchanged.
        return await Serving.Reach(
            steps, s => Warm(s, language), a => a, request, ct);
    }

    /// <summary>
    /// Single-shot speech through the same filtered and ordered
    /// candidate list that streaming speech goes through.
    /// </summary>
    internal async Task<(ITextSource Source, Route Trip)>
        PickTextSource(
            string origin, string request, double? minimumQuality,
            CancellationToken ct)
    {
        // Follows PickSource step for step, but builds the chain with TextChain and orders with
        // OrderTextCandidates.
        var model = ModelOf(origin, request);
        var skill = GeoSkill(origin, request);
        var settings = _settings.Read(s => s);
        var site = Site(settings, origin);
        var geo = GeoOf(site);
        request = Geo.Strip(request);
        var chain = TextChain(settings, origin, model, skill);
        var route = new Route();
        bool usable(string id) => IsEnabled(settings, id);
        int indexOf(ITextSource s) =>
            chain.Stops.FindIndex(x => x.SourceId == s.Id);
        var preference = LocalePreference(origin);
        var steps = await OrderTextCandidates(
                        chain.Ordered(preference, settings)
                             .Where(x => usable(x.SourceId)),
                        preference);

        if (geo != null)
        {
            var (kept, trip) = Geo.Cut(
                steps, geo, Serving,
                (s, why) => route.Add(
                    indexOf((ITextSource)s),
                    ((ITextSource)s).Name + ": " + why));
            route = trip;
            steps = [.. kept];
        }

        // Unlike the streaming path, an empty list fails here before Reach, with ModelNotOnSite
        // and the ask built for this site and skill.
        if (steps.Count == 0)
            throw new WalletError(
                WalletError.ModelNotOnSite,
                $"no tts wallet plugin is available for skill '{skill}'.",
                ask: ErrorAsk(origin, site, skill));

        async Task Warm(IReadOnlyList<TextRouteStep> steps,
                        string? language)
        {
            foreach (var step in steps)
            {
                if (step.Source.State != SourceState.Ready) continue;
                if (step.Source is not ITextSourceWarmable warmable) return;
                try
                {
                    // The warm-up is given CancellationToken.None, so cancelling ct does not stop
                    // a warm-up once it has started.
                    await WarmOnce(step.Source.Id,
                                   () => warmable.WarmAsync(
                                             language,
                                             CancellationToken.None))
                          .ConfigureAwait(false);
                    if (step.Source.State == SourceState.Ready)
                        return;
                }
                catch (Exception e) when (e is not OutOfMemoryException) { }
            }
        }

        var language = request is { Length: > 0 } r
            ? LanguageOf(r) : null;
        return await Serving.Reach(
            steps, s => Warm(s, language), a => a, request, ct);
    }
}
