using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Direct;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine : ISiteAdministration
{
    // ---- The grant ---------------------------------------------------------------------

    /// <summary>
    /// The session for what the site asked and may have: the skills in both lists, the site's models
    /// for them, the budget. Null when nothing asked is allowed.
    /// </summary>
    private GrantSession? Grant(string origin, RequestedManifest asked, IReadOnlyList<string> allowed, decimal budget)
    {
        var skills = asked.Skills.Select(s => s.Name).Where(allowed.Contains).ToHashSet(StringComparer.Ordinal);
        if (skills.Count == 0) return null;
        var (site, settings) = _store.Read(s => (s.Site(origin), s));
        var models = new Dictionary<string, IReadOnlyList<GrantedModel>>(StringComparer.Ordinal);
        foreach (var skill in skills)
        {
            if (site?.ModelsFor(skill) is not { SourceIds.Count: > 0 } chosen) continue;
            var granted = new List<GrantedModel>();
            var number = 0;
            foreach (var id in chosen.SourceIds)
            {
                if (settings.Source(id) is not { } setting) continue;
                // Without names the site sees "model-1", "model-2" in the order it was given them.
                var name = site.ShowModelNames ? ModelIdOf(setting) : "model-" + ++number;
                var at = granted.FindIndex(g => g.Ref == name);
                if (at < 0) granted.Add(new GrantedModel(name, [id]));
                else granted[at] = granted[at] with { SourceIds = [.. granted[at].SourceIds, id] };
            }
            if (granted.Count > 0) models[skill] = granted;
        }

        var session = new GrantSession
        {
            Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            Origin = origin,
            Manifest = asked,
            Skills = skills,
            Models = models,
            ExpiresAt = Now + SessionLength,
            Budget = budget,
            Limits = TextLimits.For(site, settings.Limits),
            LocalOnly = asked.Privacy == "local-only",
        };
        _sessions[session.Id] = session;
        return session;
    }

    /// <summary>What changed since the site was allowed: new skills, skills that now ask for models, a new purpose.</summary>
    private static (List<string> Skills, List<string> Models, bool GoalChanged) Difference(SiteRecord site, RequestedManifest asked)
    {
        var had = site.Status == SiteStatus.Allowed ? site.Skills : [];
        var skills = asked.Skills.Select(s => s.Name).Where(s => !had.Contains(s)).ToList();
        var models = asked.Skills.Where(s => s.Models != null && had.Contains(s.Name) && site.ModelsFor(s.Name) is not { SourceIds.Count: > 0 })
            .Select(s => s.Name).ToList();
        return (skills, models, site.Summary != null && site.Summary != asked.Summary);
    }

    /// <summary>True when a model the site was given is gone from the settings, so it must choose again.</summary>
    private static bool ModelsNeedAsking(SiteRecord site, RequestedManifest asked, WalletSettings settings) =>
        asked.Skills.Any(s => s.Models != null && site.ModelsFor(s.Name) is { } chosen
            && chosen.SourceIds.Any(id => settings.Source(id) == null));

    /// <summary>True when the site asks for more than it has: larger text limits, or more per session than its budget.</summary>
    private static bool LimitsRaised(SiteRecord site, RequestedManifest asked, Limits limits) =>
        asked.Limits?.Above(TextLimits.For(site, limits)) == true
        || asked.ExpectedPerSession > Money.Parse(site.Budget ?? limits.DefaultSessionBudget, 0.20m);

    /// <summary>True when the site states a goal for the visitor's agent that the visitor has not answered.</summary>
    private static bool AgentGoalChanged(SiteRecord site, RequestedManifest asked, WalletSettings settings) =>
        asked.Goal != null && site.AgentPurposeOk == null
        && site.Models.SelectMany(m => m.SourceIds).Any(id => settings.Source(id)?.Kind == "agent");

    /// <summary>
    /// At most <see cref="RequestsPerMinutePerOrigin"/> requests a minute from one origin. Past that,
    /// <paramref name="limit"/> is true for the first one over, which is written down, and false after.
    /// </summary>
    private bool WithinRequestRate(string origin, out bool limit)
    {
        var now = Now;
        lock (_rateGate)
        {
            var (times, told) = _requestTimes.GetValueOrDefault(origin, ([], false));
            times.RemoveAll(t => now - t >= TimeSpan.FromMinutes(1));
            if (times.Count == 0) told = false;
            if (times.Count < RequestsPerMinutePerOrigin)
            {
                times.Add(now);
                _requestTimes[origin] = (times, told);
                limit = false;
                return true;
            }
            limit = !told;
            _requestTimes[origin] = (times, true);
            return false;
        }
    }

    /// <summary>Pauses an allowed site that went unused longer than the visitor's setting.</summary>
    private void PauseIfDue(string origin)
    {
        var now = Now;
        var paused = _store.UpdateIfChanged(s =>
        {
            var hours = s.Limits.PauseUnusedAfterHours;
            if (s.Site(origin) is not { Status: SiteStatus.Allowed, Paused: false } site || hours <= 0) return false;
            var since = site.LastRequest ?? site.DecidedAt;
            if (since is not { } last || now - last < TimeSpan.FromHours(hours)) return false;
            site.Paused = true;
            site.PausedAt = now;
            site.PauseReason = "unused for " + Hours(hours);
            return true;
        });
        if (paused) SitesChanged?.Invoke();
    }

    /// <summary>Whether a site is paused now, in words ("Paused: unused for 1 week"); null when it is not.</summary>
    public string? PausedNow(SiteRecord site)
    {
        if (site.Paused) return "Paused" + (site.PauseReason is { } why ? ": " + why : "");
        var hours = _store.Read(s => s.Limits.PauseUnusedAfterHours);
        var since = site.LastRequest ?? site.DecidedAt;
        return site.Status == SiteStatus.Allowed && hours > 0 && since is { } last && Now - last >= TimeSpan.FromHours(hours)
            ? "Paused: unused for " + Hours(hours) : null;
    }

    /// <summary>Warms the first model of each granted skill before the site's first call, when the visitor wants that.</summary>
    private async Task<IReadOnlyList<string>> WarmBeforeResolveAsync(GrantSession grant, string host, bool show, CancellationToken ct)
    {
        if (!_store.Read(s => s.WarmUpOnConnect && !s.NeverStartModels)) return [];
        var warmable = grant.Models.Values.Select(g => g.SelectMany(m => m.SourceIds).FirstOrDefault())
            .Select(id => _textSources.FirstOrDefault(t => t.Id == id))
            .Where(t => t is ITextSourceWarmable && t.State == SourceState.Ready).Distinct().ToList();
        if (warmable.Count == 0) return [];
        using var preparing = show ? _ui.ShowPreparing(new PreparingModel(host, warmable.Select(t => t!.Name).ToList())) : null;
        var warmed = new List<string>();
        foreach (var source in warmable)
        {
            try
            {
                using var cut = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cut.CancelAfter(TimeSpan.FromSeconds(30));
                // One warm-up per source at a time; a second site waits on the first one's.
                await _warming.GetOrAdd(source!.Id, _ => ((ITextSourceWarmable)source).WarmAsync(null, cut.Token))
                    .WaitAsync(cut.Token).ConfigureAwait(false);
                warmed.Add(source.Name);
            }
            catch (Exception e) when (e is not OutOfMemoryException) { }
            finally { _warming.TryRemove(source!.Id, out _); }
        }
        return warmed;
    }

    private static string Ready(IReadOnlyList<string> warmed) =>
        warmed.Count == 0 ? "" : "; ready: " + string.Join(", ", warmed);

    /// <summary>This caller stopped waiting on a shared panel; the cancel callback counts a caller that left by cancelling.</summary>
    private void Leave(SharedAsk ask, ref int left)
    {
        if (Interlocked.Exchange(ref left, 1) == 1) return;
        lock (_askGate)
            if (ask.Answer.IsCompleted && ask.Waiters > 0) ask.Waiters--;
    }

    // ---- Asking the visitor --------------------------------------------------------------

    /// <summary>
    /// The notice (for a site not yet allowed), then the consent panel, then the grant. The answer is
    /// folded into the site's record. <paramref name="ct"/> ends when nobody waits on the panel.
    /// </summary>
    private async Task<JsonNode> AskVisitorAsync(string origin, string host, bool insecure, RequestedManifest asked,
        string? via, string? linkSession, bool handed, CancellationToken ct)
    {
        var entry = new ActivityEntry { Origin = origin, Kind = "request", Via = via, Note = "after a click" };
        var settings = _store.Snapshot();
        var site = settings.Site(origin) ?? new SiteRecord { Origin = origin };
        if (site.Status != SiteStatus.Allowed)
        {
            var notice = await _ui.ShowNoticeAsync(new NoticeModel(origin, host, via == "link"), ct).ConfigureAwait(false);
            if (notice is NoticeAnswer.Decline or NoticeAnswer.Block)
            {
                var blocked = notice == NoticeAnswer.Block;
                _store.Update(s => Site(s, origin).Status = blocked ? SiteStatus.Blocked : SiteStatus.Declined);
                SitesChanged?.Invoke();
                return Done(entry, blocked ? "blocked" : "declined", "at the notice");
            }
            if (notice != NoticeAnswer.Show) return Done(entry, "closed", "the notice went unanswered");
        }

        var model = ConsentFor(origin, host, insecure, asked, site, settings, via, linkSession, handed);
        var answer = await _ui.ShowConsentAsync(model, ct).ConfigureAwait(false);
        if (!answer.Allow || model.CheckRequired && !answer.CheckConfirmed)
        {
            // Saying no to what an allowed site asks anew leaves what it was allowed before.
            if (!ct.IsCancellationRequested && site.Status != SiteStatus.Allowed) _store.Update(s => Site(s, origin).Status = SiteStatus.Declined);
            SitesChanged?.Invoke();
            return Done(entry, ct.IsCancellationRequested ? "closed" : "declined", answer.Allow ? "the check code was not confirmed" : null);
        }

        var skills = Fold(origin, asked, model, answer);
        await AgentPurposeAsync(origin, host, asked, ct).ConfigureAwait(false);
        var grant = Grant(origin, asked, skills, answer.Budget);
        SitesChanged?.Invoke();
        if (grant is null) return Done(entry, "declined", "nothing asked was allowed");
        var warmed = await WarmBeforeResolveAsync(grant, host, true, ct).ConfigureAwait(false);
        return Done(entry, "allowed", "allowed " + string.Join(", ", grant.Skills.Order(StringComparer.Ordinal)) + Ready(warmed), grant.ToResult());
    }

    /// <summary>
    /// A site that states a goal for the visitor's own agent gets the agent once the guard read the goal
    /// and found nothing, or the visitor said yes to what it found; otherwise the agent is taken off the site.
    /// </summary>
    private async Task AgentPurposeAsync(string origin, string host, RequestedManifest asked, CancellationToken ct)
    {
        var settings = _store.Snapshot();
        var site = settings.Site(origin);
        var agents = site?.Models.SelectMany(m => m.SourceIds).Where(id => settings.Source(id)?.Kind == "agent").Distinct().ToList() ?? [];
        if (asked.Goal is not { } goal || agents.Count == 0 || site!.AgentPurposeOk == true) return;
        var (ok, trust, looked) = (true, false, true);
        if (_guard != null)
        {
            var verdict = await _guard.CheckPurposeAsync(origin, goal, string.Join(", ", AgentProfile.Abilities), ct).ConfigureAwait(false);
            // A goal the guard could not check is not remembered as accepted either way: it is checked again.
            looked = verdict.Outcome != GuardOutcome.Unavailable;
            if (verdict.Outcome == GuardOutcome.Hold || verdict.Outcome == GuardOutcome.Unavailable && settings.Guard.StopWhenUnavailable)
            {
                var agent = _textSources.FirstOrDefault(t => t.Id == agents[0])?.Name ?? settings.Source(agents[0])?.Label ?? agents[0];
                var answer = await _ui.AskGuardAsync(new GuardPrompt(origin, host, true, goal, null, verdict.Tripped, agent), ct).ConfigureAwait(false);
                (ok, trust) = (answer is GuardAnswer.Allow or GuardAnswer.Trust, answer == GuardAnswer.Trust);
            }
        }
        _store.Update(s =>
        {
            var r = Site(s, origin);
            r.AgentPurposeOk = looked ? ok : null;
            r.TrustAgentRequests |= trust;
            if (!ok) r.Models.ForEach(m => m.SourceIds.RemoveAll(agents.Contains));
        });
    }

    /// <summary>The visitor's answer into the site's record; the skills it may use now.</summary>
    private List<string> Fold(string origin, RequestedManifest asked, ConsentModel model, ConsentAnswer answer)
    {
        var offered = model.Rows.Where(r => r.CanServe && !answer.LeftOff.Contains(r.Skill)).Select(r => r.Skill).ToList();
        var now = Now;
        List<string> skills = [];
        _store.Update(s =>
        {
            var r = Site(s, origin);
            // Earlier skills carry over while the site stays allowed; what was left off now goes.
            var had = r.Status == SiteStatus.Allowed ? r.Skills : [];
            r.Skills = had.Union(offered).Except(answer.LeftOff).Distinct().Order(StringComparer.Ordinal).ToList();
            r.Status = SiteStatus.Allowed;
            r.Budget = Money.ToSpec(answer.Budget);
            r.AutoDecide = answer.AutoDecide;
            r.ShowModelNames = answer.ShowNames;
            (r.ExpectedCost, r.Summary, r.Privacy, r.Languages) = (asked.ExpectedPerSession is { } e ? Money.ToSpec(e) : null,
                asked.Summary, asked.Privacy, asked.Skills.SelectMany(k => k.Languages).Distinct().ToList());
            // A fresh decision clears the quiet requests and lifts a pause.
            (r.QuietRequests, r.UnseenAt, r.DecidedAt, r.LastRequest) = (0, null, now, now);
            (r.Paused, r.PausedAt, r.PauseReason) = (false, null, null);
            foreach (var (skill, ids) in answer.Models ?? new Dictionary<string, IReadOnlyList<string>>())
            {
                if (!r.Skills.Contains(skill)) continue;
                // A model found in OpenRouter's list on the panel joins My models now.
                foreach (var id in ids.Where(id => id.StartsWith("openrouter:", StringComparison.Ordinal) && s.Source(id) == null))
                    s.Sources.Add(new SourceSetting { Id = id, Kind = "openrouter", Model = id["openrouter:".Length..], Skills = [skill] });
                Router.EnsureTextChainFromSettings(s);
                var m = r.ModelsFor(skill);
                if (m == null) r.Models.Add(m = new SiteModels { Skill = skill });
                m.SourceIds = ids.Where(id => s.Source(id) != null).Distinct().ToList();
            }
            if (asked.Limits is { } wanted)
            {
                r.Asked = new AskedLimits
                {
                    InputChars = wanted.InputChars, AnswerTokens = wanted.AnswerTokens, CallSeconds = wanted.CallSeconds,
                    ParallelCalls = wanted.ParallelCalls, CallsPerMinute = wanted.CallsPerMinute,
                };
                // Limits the site asks beyond the visitor's are its own only when the box stayed ticked.
                if (model.Limits != null && answer.UseSiteLimits)
                    (r.TextInputChars, r.TextAnswerTokens, r.TextCallSeconds, r.ParallelCalls, r.CallsPerMinute) =
                        (wanted.InputChars ?? r.TextInputChars, wanted.AnswerTokens ?? r.TextAnswerTokens,
                         wanted.CallSeconds ?? r.TextCallSeconds, wanted.ParallelCalls ?? r.ParallelCalls,
                         wanted.CallsPerMinute ?? r.CallsPerMinute);
            }
            skills = r.Skills;
        });
        return skills;
    }

    /// <summary>What the consent panel shows for this request.</summary>
    private ConsentModel ConsentFor(string origin, string host, bool insecure, RequestedManifest asked, SiteRecord site,
        WalletSettings settings, string? via, string? linkSession, bool handed)
    {
        var rows = new List<ConsentRow>();
        foreach (var skill in asked.Skills)
        {
            var section = skill.Models is { } spec ? Section(skill.Name, spec, site, settings) : null;
            var routes = RoutesFor(skill.Name, settings);
            var canServe = section != null
                ? section.Choices.Any(c => c.Ready && c.Fit is not (FitState.Mismatch or FitState.Excluded or FitState.None))
                : routes.Count > 0;
            rows.Add(new ConsentRow(skill.Name, Vocabulary.SkillName(skill.Name), skill.Required,
                site.Status == SiteStatus.Allowed && site.Skills.Contains(skill.Name), canServe, routes, skill.Languages,
                skill.Why ?? "", section));
        }

        var current = TextLimits.For(site, settings.Limits);
        var allowed = site.Status == SiteStatus.Allowed;
        var before = allowed && site.Budget != null ? Money.Parse(site.Budget, 0.20m) : (decimal?)null;
        return new ConsentModel(origin, host, !insecure, asked.Summary, rows,
            Math.Max(before ?? Money.Parse(settings.Limits.DefaultSessionBudget, 0.20m), asked.ExpectedPerSession ?? 0),
            before, site.AutoDecide, allowed,
            PausedNote: allowed ? PausedNow(site) : null,
            FromLink: via == "link",
            Limits: asked.Limits is { } wanted && wanted.Above(current) ? new LimitsAsk(wanted, current) : null,
            CheckCode: linkSession != null ? ConnectCheck.Compute(linkSession) : null,
            CheckRequired: handed && linkSession != null,
            Handed: handed,
            ShowModelNames: site.ShowModelNames);
    }

    /// <summary>How the consent panel names where a route runs: "API key" for a service reached by a key, else "This device".</summary>
    private static string RunsBy(string? providerKind) => providerKind is "local-model" or "home-server" ? "This device" : "API key";

    /// <summary>The sources that would serve a skill with no models asked, in route order.</summary>
    private IReadOnlyList<RouteLine> RoutesFor(string skill, WalletSettings settings)
    {
        var chain = settings.Chains.FirstOrDefault(c => c.Skill == skill && c.Language == null) ?? new SkillChain { Skill = skill };
        if (skill == Router.SpeechSkill)
            return Router.Plan(chain, _speechSources, settings.IsOn, null).Steps
                .Select(s => new RouteLine(null, s.Source.Name, RunsBy(s.Source.ProviderKind), s.Source.Paid, true)).ToList();
        if (skill == "image.generate")
            chain = new SkillChain { Skill = skill, Stops = _textSources.OfType<IImageSource>().Select(s => new ChainStop { SourceId = s.Id }).ToList() };
        return Router.PlanText(chain, _textSources, settings.IsOn, null, skill == "image.generate").Steps
            .Where(s => skill != "image.generate" || s.Source is IImageSource)
            .Select(s => new RouteLine(null, s.Source.Name, RunsBy(s.Source.ProviderKind), s.Source.Paid, true)).ToList();
    }

    /// <summary>
    /// The visitor's models for a skill that asks for models: each with how well it fits, what the site
    /// said of it, and whether it is ticked (the site's earlier choice, else the first that fit).
    /// </summary>
    private ModelSection Section(string skill, RequestedModels spec, SiteRecord site, WalletSettings settings)
    {
        var earlier = site.ModelsFor(skill)?.SourceIds ?? [];
        var choices = new List<ModelChoice>();
        foreach (var setting in settings.Sources.Where(s => s.Kind != null && s.Enabled && Offers(spec, s, skill)))
            if (Choice(setting, skill, spec) is { } choice) choices.Add(choice);
        // Without an earlier choice the best ready ones are ticked, as many as the site uses.
        var ticked = earlier.Count > 0 ? earlier.Where(id => choices.Any(c => c.Key == id)).ToList()
            : choices.Where(c => c.Ready && c.Fit is FitState.Perfect or FitState.Fits).OrderBy(c => c.Fit).ThenBy(c => c.Role)
                .Take(spec.Max).Select(c => c.Key).ToList();
        choices = choices.Select(c => c with { Checked = ticked.Contains(c.Key) }).ToList();

        var ids = choices.Select(c => settings.Source(c.Key)).OfType<SourceSetting>().Select(ModelIdOf).ToList();
        var missing = spec.Require.Where(w => !w.AnyOf.Any(name => ids.Any(id => ModelNames.Matches(name, id))))
            .Select(w => string.Join(" or ", w.AnyOf)).ToList();
        var examples = spec.Recommend.Where(name => !ids.Any(id => ModelNames.Matches(name, id))).Take(6).ToList();
        var fitting = choices.Count(c => c.Fit is FitState.Perfect or FitState.Fits or FitState.Unknown);
        return new ModelSection(skill, spec, choices, examples, [], missing,
            fitting < spec.Min ? "uses " + spec.Min + " models and " + fitting + " of yours fit" : null);
    }

    private ModelChoice? Choice(SourceSetting setting, string skill, RequestedModels spec)
    {
        var source = _textSources.FirstOrDefault(t => t.Id == setting.Id);
        var facts = FactsOf(setting, source);
        var modelId = ModelIdOf(setting);
        var fit = ModelFit.Evaluate(facts, modelId, skill, spec);
        var role = ModelFit.Role(spec, modelId);
        var state = fit.State switch
        {
            FitState.Fits => role == ModelRole.Optional ? FitState.Fits : FitState.Perfect,
            var s => s,
        };
        return new ModelChoice(setting.Id, source?.Name ?? setting.Label ?? modelId,
            facts.Agent ? "your agent" : ModelFit.Place(facts.Runs),
            source?.Paid ?? setting.Kind is "openrouter" or "api" ? "paid" : "free",
            state, ModelFit.Marks(fit), source?.State is { } and not SourceState.Ready ? source.StateText : null,
            source?.State == SourceState.Ready, role, false, modelId);
    }

    // ---- Site administration (the Sites page) ----------------------------------------

    public void Pause(string origin) => Change(origin, "paused", r =>
    {
        (r.Paused, r.PausedAt, r.PauseReason) = (true, Now, "paused by you");
        EndSessions(origin);
    });

    public void Resume(string origin) => Change(origin, "resumed", r =>
    {
        (r.Paused, r.PausedAt, r.PauseReason) = (false, null, null);
        // Resuming counts as use, so the site is not paused again at once for being unused.
        r.LastRequest = Now;
    });

    /// <summary>Takes back what the site was allowed; its sessions end at once.</summary>
    public void Revoke(string origin, string why) => Change(origin, "revoked", r =>
    {
        (r.Status, r.Skills, r.Models, r.AutoDecide, r.PaidAllowed) = (SiteStatus.Undecided, [], [], false, false);
        EndSessions(origin);
    }, why);

    public void Block(string origin, bool blocked) => Change(origin, blocked ? "blocked" : "unblocked", r =>
    {
        r.Status = blocked ? SiteStatus.Blocked : SiteStatus.Undecided;
        if (blocked) { (r.Skills, r.Models, r.AutoDecide) = ([], [], false); EndSessions(origin); }
    });

    public void SetAutoDecide(string origin, bool on) => Change(origin, null, r => r.AutoDecide = on);

    public void SetTrustAgentRequests(string origin, bool on) => Change(origin, null, r => r.TrustAgentRequests = on);

    public void SetShowModelNames(string origin, bool on) => Change(origin, null, r => r.ShowModelNames = on);

    /// <summary>The sources a site is given for a skill, in order; open sessions use them from their next call.</summary>
    public void SetSiteModels(string origin, string skill, IReadOnlyList<string> ids) => Change(origin, null, r =>
    {
        var m = r.ModelsFor(skill);
        if (m == null) r.Models.Add(m = new SiteModels { Skill = skill });
        m.SourceIds = ids.Distinct().ToList();
        EndSessions(origin);
    });

    /// <summary>The site's limits (or the wallet's, for null) changed: open sessions take them, and the site's budget, at once.</summary>
    public void LimitsChanged(string? origin)
    {
        var settings = _store.Snapshot();
        foreach (var session in _sessions.Values.Where(s => origin == null || s.Origin == origin))
        {
            var site = settings.Site(session.Origin);
            session.Limits = TextLimits.For(site, settings.Limits);
            session.Gate.Wait();
            try { session.Budget = Money.Parse(site?.Budget, session.Budget); }
            finally { session.Gate.Release(); }
        }
    }

    /// <summary>The visitor looked at the Sites page: the quiet requests are seen.</summary>
    public void ClearBadge()
    {
        Interlocked.Exchange(ref _unseenQuiet, 0);
        _store.UpdateIfChanged(s =>
        {
            var unseen = s.Sites.Where(r => r.UnseenAt != null).ToList();
            unseen.ForEach(r => r.UnseenAt = null);
            return unseen.Count > 0;
        });
        SitesChanged?.Invoke();
    }

    /// <summary>Requests without a click since the badge was last cleared.</summary>
    public int UnseenQuiet => Volatile.Read(ref _unseenQuiet);

    public DateTimeOffset? LastSeen(SiteRecord site) => site.LastRequest ?? site.DecidedAt;

    public int ActiveSessions(string origin)
    {
        var now = Now;
        return _sessions.Values.Count(s => s.Origin == origin && s.ExpiresAt > now);
    }

    private void EndSessions(string origin)
    {
        foreach (var session in _sessions.Values.Where(s => s.Origin == origin).ToList())
            _sessions.TryRemove(session.Id, out _);
    }

    /// <summary>One change to a site's record; with an outcome it is written down as a change.</summary>
    private void Change(string origin, string? outcome, Action<SiteRecord> change, string? why = null)
    {
        _store.Update(s => change(Site(s, origin)));
        if (outcome != null)
            Log(new ActivityEntry { Origin = origin, Kind = "change", Outcome = outcome, Actor = "you",
                Change = "Site " + outcome, Note = why });
        SitesChanged?.Invoke();
    }
}
