/*
 * Answers the messages a page sends through the browser and the host, and runs a granted call down
 * to a source. HandleAsync dispatches by message type. A "call" passes CallAsync's checks on the
 * session, its expiry, the site's standing, the granted skill and the parallel-call count before
 * reaching a skill path. Text and speech calls each hold one of the site's daily calls through
 * WithinDayAsync. RouteTextAsync then tries the planned sources in order, passing each through the
 * guard, a per-source semaphore and a reservation, until one answers. Sessions, per-source
 * semaphores and the settings store are shared by every concurrent call.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine
{
    /// <summary>
    /// One message from a page, by way of the browser and the host. Pictures an answer carries go into
    /// <paramref name="pictures"/>, to follow the reply as picture frames; null where the transport has none.
    /// </summary>
    public async Task<JsonNode> HandleAsync(WireMessage message, CancellationToken ct, ICollection<byte[]>? pictures = null)
    {
        var payload = message.Payload;
        switch (message.Type)
        {
            case "status":
                // Site is null for an origin with no record, and the pattern below then gives
                // false, as it does for a blocked or paused site.
                var site = _store.Read(s => s.Site(message.Origin));
                return new JsonObject
                {
                    ["ok"] = true,
                    ["running"] = true,
                    ["version"] = WalletPaths.Version,
                    // Only an allowed site learns that it is; any other hears the same as a new one.
                    ["allowed"] = site is { Status: SiteStatus.Allowed, Paused: false },
                };
            case "open":
                _ui.OpenSettings(Str(payload["page"]));
                return new JsonObject { ["ok"] = true };
            // A null from BySiteAsync is turned into a limit error saying "too many requests".
            case "request":
                // A page's own request never comes by a link: links reach BySiteAsync from the wallet's link
                // handler. Past the request rate the site gets its answer but nothing is written down.
                return await BySiteAsync(message.Origin, null, message.UserActivation, false, Bool(payload["renewal"]), payload, ct)
                           .ConfigureAwait(false)
                       ?? new JsonObject { ["ok"] = false, ["error"] = "limit", ["message"] = "too many requests" };
            case "call":
                // Only the call path receives the picture collection.
                return await CallAsync(message.Origin, payload, ct, pictures).ConfigureAwait(false);
            case "release":
                return Release(message.Origin, payload);
            default:
                return Wire.Fallback(message.Type);
        }
    }

    /// <summary>The site is done with a session: it ends, and what it spent stays spent.</summary>
    private JsonNode Release(string origin, JsonObject payload)
    {
        // The entry is made before any check, so a bad release is logged too.
        var entry = new ActivityEntry { Origin = origin, Kind = "release" };
        // The session must exist and belong to the same origin, so one origin cannot end another's
        // session. Both failures give the same "invalid" answer.
        if (Str(payload["session"]) is not { } id || !_sessions.TryGetValue(id, out var session) || session.Origin != origin)
            return Done(entry, "invalid", "no such session");
        _sessions.TryRemove(id, out _);
        // The log records what the session spent over its whole life.
        entry.Cost = Money.ToSpec(session.Spent);
        return Done(entry, "released", null, new JsonObject { ["ok"] = true, ["spent"] = Money.ToSpec(session.Spent) });
    }

    /// <summary>One call under a session: the session, the site and its limits first, then the skill's own path.</summary>
    private async Task<JsonNode> CallAsync(string origin, JsonObject payload, CancellationToken ct, ICollection<byte[]>? pictures)
    {
        // This start time reaches the skill paths, so a failed text route reports time measured
        // from here.
        var started = Stopwatch.GetTimestamp();
        var skill = Str(payload["skill"]);
        var entry = new ActivityEntry { Origin = origin, Kind = "call", Skill = skill };
        // This is the same ownership check Release makes.
        if (Str(payload["session"]) is not { } id || !_sessions.TryGetValue(id, out var session) || session.Origin != origin)
            return Failed(entry, "invalid", "no such session");
        // An expired session is removed on the first call after it expires, so a later call with
        // that id gets "no such session".
        if (session.ExpiresAt <= Now)
        {
            _sessions.TryRemove(id, out _);
            return Failed(entry, "limit", "the grant expired");
        }

        // The site is read again on every call, so a revocation or pause also stops calls under
        // sessions already granted.
        var site = _store.Read(s => s.Site(origin));
        if (site is not { Status: SiteStatus.Allowed })
            return Failed(entry, "revoked", "the site is not allowed");
        if (site.Paused) return Failed(entry, "paused", "the site is paused");
        // A missing skill is reported as "no skill"; a skill the session was not granted is
        // refused even if the wallet serves it.
        if (skill == null || !session.Skills.Contains(skill)) return Failed(entry, "invalid", (skill ?? "no skill") + " was not granted");

        var limits = session.Limits ?? TextLimits.Defaults;
        // The count is raised first and then checked, so this call is counted. With ParallelCalls
        // 2 and two running, the third raises it to 3, is refused and lowers it back to 2.
        if (Interlocked.Increment(ref session.Running) > limits.ParallelCalls)
        {
            Interlocked.Decrement(ref session.Running);
            return Failed(entry, "limit", "more than " + limits.ParallelCalls + " calls at once", null, "limit");
        }
        // The finally below lowers Running once for each call that passed the check above, whether
        // the skill path returns or throws.
        try
        {
            // Use keeps a site from being paused as unused; written at most once a minute.
            var now = Now;
            // The time is taken once, so the comparison and the stored value agree. A request 30
            // seconds after the last one returns false and nothing is written.
            _store.UpdateIfChanged(s =>
            {
                if (s.Site(origin) is not { } r || now - r.LastRequest < TimeSpan.FromMinutes(1)) return false;
                r.LastRequest = now;
                return true;
            });
            // An unknown skill only gets here when the session granted it.
            return skill switch
            {
                "text.generate" => await TextCallAsync(entry, session, site, payload, started, ct).ConfigureAwait(false),
                "image.generate" => await ImageCallAsync(entry, session, site, payload, started, ct, pictures).ConfigureAwait(false),
                Router.SpeechSkill => await SpeechCallAsync(entry, session, site, payload, started, ct).ConfigureAwait(false),
                _ => Failed(entry, "invalid", "the wallet does not serve " + skill),
            };
        }
        finally { Interlocked.Decrement(ref session.Running); }
    }

    // ---- Text ------------------------------------------------------------------------------

    /// <summary>
    /// text.generate: the messages to the site's granted models (or the wallet's text route), in order,
    /// each passing the gate, the limits, the budget and the paid ask before it is asked.
    /// </summary>
    private async Task<JsonNode> TextCallAsync(ActivityEntry entry, GrantSession session, SiteRecord site, JsonObject payload,
        long started, CancellationToken ct)
    {
        // A missing or non-object input is refused before anything is held.
        if (payload["input"] is not JsonObject input) return Failed(entry, "invalid", "no input");
        var messages = Messages(input);
        if (messages == null) return Failed(entry, "invalid", "no messages in the input");
        var limits = session.Limits ?? TextLimits.Defaults;
        // System, user and assistant text all count. With InputChars 10000, messages of 6000 and
        // 5000 characters make 11000 and are refused with outcome "invalid" but error kind
        // "limit".
        var chars = messages.Sum(m => m.Content.Length);
        if (chars > limits.InputChars)
            return Failed(entry, "invalid", "text too long for the wallet: at most " + limits.InputChars + " characters", null, "limit");

        var given = payload["params"] as JsonObject ?? new JsonObject();
        // A temperature of 3.5 becomes 2 and -1 becomes 0. A missing or non-numeric value gives
        // 0.7.
        var temperature = given["temperature"] is JsonValue t && t.TryGetValue<double>(out var tv) ? Math.Clamp(tv, 0, 2) : 0.7;
        // A missing maxTokens gives the cap, 0 or less gives 1, and a larger value is cut. With
        // AnswerTokens 1024, asking 5000 gives 1024.
        var request = new TextRequest(messages, Math.Clamp(Int(given["maxTokens"]) ?? limits.AnswerTokens, 1, limits.AnswerTokens),
            temperature, Str(given["language"]));
        entry.Language = request.Language;

        // One snapshot is used to build the chain; RouteTextAsync takes its own.
        var settings = _store.Snapshot();
        var wanted = Str(given["model"]);
        IReadOnlyList<GrantedModel> granted = [];
        SkillChain chain;
        // With text models in the grant, the chain is made of their sources, deduplicated in
        // first-seen order. Without them the settings' chain for the language is used and granted
        // stays empty, so no receipt names a model.
        if (session.Models.TryGetValue("text.generate", out var models))
        {
            granted = wanted == null ? models : models.Where(g => g.Ref == wanted).ToList();
            // This also fails when the grant lists no text models at all.
            if (granted.Count == 0) return Failed(entry, "invalid", "no such model for this site: " + wanted);
            chain = new SkillChain
            {
                Skill = "text.generate",
                Stops = granted.SelectMany(g => g.SourceIds).Distinct(StringComparer.Ordinal)
                    .Select(id => new ChainStop { SourceId = id }).ToList(),
            };
        }
        else chain = ChainFor(settings, "text.generate", request.Language);

        // The first provider call of the route is covered by the daily call held here.
        return await WithinDayAsync(entry, session, site, async (hold, callsPerDay, day) =>
            await RouteTextAsync(entry, session, site, request, chain, granted, callsPerDay, day, hold, started, ct).ConfigureAwait(false))
            .ConfigureAwait(false);
    }

    /// <summary>A site's call within its day: one of its calls per day held while it runs, under its money per day and the wallet's.</summary>
    private async Task<JsonNode> WithinDayAsync(ActivityEntry entry, GrantSession session, SiteRecord site,
        Func<DailyHold, int, DayLimits, Task<JsonNode>> call)
    {
        // A site's own money and call limits win over the wallet's defaults for sites; the
        // wallet-wide money limit comes from the settings alone.
        var (sitePerDay, callsPerDay, walletPerDay) = _store.Read(s => (Money.Parse(site.PerDay ?? s.Limits.SitePerDay, 0.20m),
            site.CallsPerDay ?? s.Limits.SiteCallsPerDay, Money.Parse(s.Limits.WalletPerDay, 1.00m)));
        var hold = new DailyHold(session.Origin);
        // When the site has used its calls for the day, the visitor is told and the call is
        // refused before any source is tried.
        if (!HoldCall(hold, callsPerDay))
        {
            TellLimit(session, site, "calls per day", callsPerDay + " calls a day for this site");
            return Failed(entry, "limit", "calls per day for this site");
        }
        try
        {
            // ReleaseDaily in the finally runs whether the call returns or throws.
            return await call(hold, callsPerDay, new DayLimits(sitePerDay, walletPerDay)).ConfigureAwait(false);
        }
        finally { ReleaseDaily(hold); }
    }

    /// <summary>The chat of a text call: input.messages [{role, content}], or input.prompt with an optional input.system.</summary>
    private static IReadOnlyList<ChatMessage>? Messages(JsonObject input)
    {
        // The messages form wins over the prompt form when both are present.
        if (input["messages"] is JsonArray list)
        {
            var messages = new List<ChatMessage>();
            foreach (var node in list)
            {
                // One entry with an unknown role or non-string content rejects the whole chat.
                // Empty content is accepted here, unlike the prompt.
                if (Str(node?["role"]) is not ("system" or "user" or "assistant") || Str(node?["content"]) is not { } content) return null;
                messages.Add(new ChatMessage(Str(node!["role"])!, content));
            }
            // A chat with no user message is rejected.
            return messages.Any(m => m.Role == "user") ? messages : null;
        }
        // The prompt must be non-empty, and an empty system text is simply left out.
        if (Str(input["prompt"]) is not { Length: > 0 } prompt) return null;
        return Str(input["system"]) is { Length: > 0 } system
            ? [new ChatMessage("system", system), new ChatMessage("user", prompt)]
            : [new ChatMessage("user", prompt)];
    }

    /// <summary>
    /// Tries the planned sources in order until one answers. Each skip or failure is added to the
    /// route, which a failed call returns to the site.
    /// </summary>
    private async Task<JsonObject> RouteTextAsync(ActivityEntry entry, GrantSession session, SiteRecord site, TextRequest request,
        SkillChain chain, IReadOnlyList<GrantedModel> granted, int callsPerDay, DayLimits day, DailyHold hold, long started,
        CancellationToken ct)
    {
        // Linking to the caller's token lets later code tell the caller's cancellation from the
        // route's own deadline.
        using var routeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A budget of zero or less sets no overall deadline, and a missing per-source timeout
        // takes the whole budget.
        var budget = TextRouteTimeout ?? TimeSpan.FromSeconds((session.Limits ?? TextLimits.Defaults).CallSeconds);
        var sourceTimeout = TextSourceTimeout ?? budget;
        if (budget > TimeSpan.Zero) routeTimeout.CancelAfter(budget);
        var routeCt = routeTimeout.Token;
        var settings = _store.Snapshot();
        var plan = Router.PlanText(chain, _textSources, id => SourceOn(settings, id), request.Language);
        var route = new Route();
        // Turned-off sources are listed in the route so a failure shows why they were not tried.
        foreach (var skipped in plan.Skipped.Where(k => k.Why == "turned off"))
            route.Add(RouteKey(settings, skipped.Source), skipped.Source.Name + ": turned off");

        string? stopReason = null;
        var totalCost = 0m;
        try
        {
            // Where the visitor forbids starting models, sources whose model is not loaded are
            // dropped and noted in the route.
            var steps = await OnlyLoadedAsync(plan.Steps, s => s.Source, (source, message) => NoteNotLoaded(route, source, message), routeCt).ConfigureAwait(false);
            foreach (var step in steps)
            {
                // A route deadline that passed during the previous source stops the loop here.
                routeCt.ThrowIfCancellationRequested();
                var source = step.Source;
                var key = RouteKey(settings, source);
                // The first provider call is covered by the call held in TextCallAsync; a failover takes one more.
                if (entry.ProviderCalled && !HoldCall(hold, callsPerDay))
                {
                    stopReason ??= "calls per day";
                    route.Add(key, source.Name + ": calls per day limit");
                    break;
                }

                // Only agent sources go through the guard, and it gets the caller's token, so a
                // visitor's answer is not cut by the route deadline. A refusal ends the whole
                // route, not just this source.
                if (source is IAgentTextSource && await GuardHoldsAsync(session, site, source, request, ct).ConfigureAwait(false) is { } held)
                {
                    route.Add(key, source.Name + ": " + held);
                    return FailedObject(entry, "refused", held, route.All());
                }

                // One call at a time on a free source (it is this computer's), four on a paid one.
                var busy = _busy.GetOrAdd(source.Id, _ => source.Paid ? new SemaphoreSlim(4, 4) : new SemaphoreSlim(1, 1));
                // This waits up to 20 seconds. On a timeout the extra daily call held above is
                // given back and the next source is tried.
                if (!await busy.WaitAsync(BusyWait, routeCt).ConfigureAwait(false))
                {
                    if (entry.ProviderCalled) ReleaseHeldCall(hold);
                    route.Add(key, source.Name + ": busy (one call at a time)");
                    continue;
                }
                try
                {
                    decimal estimate;
                    // A throwing estimator gives 0.02 for a paid source and 0 for a free one.
                    // SafeEstimate turns a paid 0 into 0.0001 and anything above 1000 into the
                    // same fallback.
                    try { estimate = SafeEstimate(source.EstimateCost(request), source.Paid); }
                    catch (Exception e) when (e is not OutOfMemoryException) { estimate = source.Paid ? 0.02m : 0m; }

                    var reserved = await ReserveAsync(entry, session, site, source, step, "text.generate", request.Messages.Sum(m => m.Content.Length),
                        estimate, hold, day, route, key, routeCt, ct).ConfigureAwait(false);
                    // A reservation failure ends the route at once, while a skip only moves to the
                    // next source and keeps the first stop reason.
                    if (reserved.Failure != null) return reserved.Failure;
                    if (reserved.Skipped)
                    {
                        stopReason ??= reserved.StopReason;
                        continue;
                    }

                    var ran = Stopwatch.GetTimestamp();
                    TextAnswer answer;
                    try
                    {
                        using var cut = CancellationTokenSource.CreateLinkedTokenSource(routeCt);
                        // The per-source deadline is linked to the route's, so whichever comes
                        // first cuts the source.
                        if (sourceTimeout > TimeSpan.Zero) cut.CancelAfter(sourceTimeout);
                        // A null answer counts as a failure that charged nothing.
                        answer = await source.GenerateAsync(request, cut.Token).ConfigureAwait(false)
                                 ?? throw new TextSourceException("no answer", 0m);
                    }
                    catch (Exception e) when (e is not OutOfMemoryException)
                    {
                        // What a failed source still charged stays spent; the rest of the reservation goes back.
                        var charged = e is TextSourceException { Cost: { } c } ? c : 0m;
                        await SettleAsync(session, hold, reserved, charged).ConfigureAwait(false);
                        totalCost = SafeAdd(totalCost, charged);
                        // Any exception counts as a provider call unless a TextSourceException
                        // says none was made, so the next source will need another daily call.
                        entry.ProviderCalled |= e is not TextSourceException { ProviderCalled: false };
                        // The caller's cancellation is rethrown with its own stack. A route
                        // deadline is logged here as "took too long", then stops the loop at the
                        // next check.
                        if (e is OperationCanceledException && ct.IsCancellationRequested) ExceptionDispatchInfo.Capture(e).Throw();
                        route.Add(key, source.Name + ": " + Short(e));
                        continue;
                    }

                    entry.ProviderCalled = true;
                    await SettleAsync(session, hold, reserved, answer.Cost).ConfigureAwait(false);
                    totalCost = SafeAdd(totalCost, answer.Cost);
                    // The answer is trimmed and cut to 200,000 characters.
                    var text = answer.Text.Trim();
                    if (text.Length > MaxTextChars) text = text[..MaxTextChars];
                    entry.Outcome = "ok";
                    entry.Source = answer.Detail is null ? source.Name : source.Name + " · " + answer.Detail;
                    var before = route.Before(key);
                    // The entries recorded before this source are joined, so one busy source
                    // before B reads as "A: busy (…) → B".
                    entry.Fallback = before.Count > 0 ? string.Join(" → ", before) + " → " + source.Name : null;
                    // The logged cost includes what failed sources charged, while the receipt
                    // carries only this answer's cost.
                    entry.Cost = Money.ToSpec(totalCost);
                    // Only the answering source's run is timed here, while a failure reports the
                    // time since CallAsync began.
                    entry.Milliseconds = (int)Stopwatch.GetElapsedTime(ran).TotalMilliseconds;
                    entry.Note = reserved.Warning;
                    Log(entry);
                    var receipt = new JsonObject
                    {
                        ["cost"] = Money.ToReceipt(answer.Cost),
                        ["provider"] = ProviderReceipt(source),
                        ["inputTokens"] = answer.InputTokens,
                        ["outputTokens"] = answer.OutputTokens,
                    };
                    // The first granted model that lists this source names it. Without a model
                    // grant no name is given.
                    if (granted.FirstOrDefault(g => g.SourceIds.Contains(source.Id)) is { } model) receipt["model"] = model.Ref;
                    return new JsonObject { ["ok"] = true, ["output"] = new JsonObject { ["text"] = text }, ["receipt"] = receipt };
                }
                finally { busy.Release(); }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only the route's own deadline lands here, because a cancellation by the caller
            // passes the filter.
            stopReason = "text route timed out";
        }

        entry.Milliseconds = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        entry.Cost = Money.ToSpec(totalCost);
        // A stop reason gives "limit", and its timeout case carries error kind "timeout".
        // Otherwise the message depends on whether the plan had any steps before unloaded ones
        // were dropped.
        return stopReason != null
            ? FailedObject(entry, "limit", stopReason, route.All(), stopReason == "text route timed out" ? "timeout" : null)
            : FailedObject(entry, "failed", plan.Steps.Count == 0 ? "no source can do text.generate" : "no source answered", route.All());
    }

    /// <summary>
    /// What a site asks the visitor's own agent is read by the guard first, unless the visitor trusts the
    /// site. A held request waits for the visitor; the reason it is refused, or null when it may go on.
    /// </summary>
    private async Task<string?> GuardHoldsAsync(GrantSession session, SiteRecord site, ITextSource agent, TextRequest request, CancellationToken ct)
    {
        // Without a guard, or for a site the visitor trusts, every request goes on.
        if (_guard is null || site.TrustAgentRequests) return null;
        // Assistant turns are left out, and the system and user texts are joined with blank lines
        // for the guard to read.
        var text = string.Join("\n\n", request.Messages.Where(m => m.Role != "assistant").Select(m => m.Content));
        var verdict = await _guard.CheckRequestAsync(new GuardRequest(session.Origin, session.Manifest.Goal ?? session.Manifest.Summary, text,
            string.Join(", ", AgentProfile.Abilities)), ct).ConfigureAwait(false);
        // The request goes on when it passes, or when the guard is unavailable and the visitor did
        // not ask to stop in that case.
        if (verdict.Outcome == GuardOutcome.Pass
            || verdict.Outcome == GuardOutcome.Unavailable && !_store.Read(s => s.Guard.StopWhenUnavailable)) return null;
        Origins.TryParse(session.Origin, out var host, out _);
        // On a hold the visitor is shown the rules that tripped; otherwise, the findings.
        var answer = await _ui.AskGuardAsync(new GuardPrompt(session.Origin, host, false, session.Manifest.Summary, text,
            verdict.Outcome == GuardOutcome.Hold ? verdict.Tripped : verdict.Findings, agent.Name), ct).ConfigureAwait(false);
        switch (answer)
        {
            case GuardAnswer.Allow: return null;
            // Trust marks the site so later requests skip the guard.
            case GuardAnswer.Trust: SetTrustAgentRequests(session.Origin, true); return null;
            case GuardAnswer.TakeAway:
                // The agent is taken out of every model the site was granted, making the site
                // record if missing, and the origin's sessions are ended.
                _store.Update(s => Site(s, session.Origin).Models.ForEach(m => m.SourceIds.Remove(agent.Id)));
                EndSessions(session.Origin);
                return "held by the guard; your agent was taken away from the site";
            // Any other answer refuses the request, with a reason that says whether the guard held
            // it or could not check.
            default: return verdict.Outcome == GuardOutcome.Hold ? "held by the guard" : "the guard could not check the request";
        }
    }

    // ---- Speech ----------------------------------------------------------------------------

    /// <summary>audio.transcribe: input.audio is a 16 kHz mono 16-bit WAV, in base64; input.language is optional.</summary>
    private async Task<JsonNode> SpeechCallAsync(ActivityEntry entry, GrantSession session, SiteRecord site, JsonObject payload,
        long started, CancellationToken ct)
    {
        // Any clip ReadClip cannot read gets the same refusal, before a daily call is held.
        if (payload["input"] is not JsonObject input || ReadClip(Str(input["audio"])) is not { } clip)
            return Failed(entry, "invalid", "the audio is not a 16 kHz mono 16-bit WAV in base64");
        var language = Str(input["language"]);
        (entry.ClipSeconds, entry.Language) = (Math.Round(clip.Seconds, 1), language);
        // The daily call count goes unused on this path; only the two money limits are passed on.
        return await WithinDayAsync(entry, session, site, (hold, _, day) =>
            TranscribeAsync(session, Router.SpeechSkill, clip, clip.Seconds, site, hold, day.SitePerDay, day.WalletPerDay,
                entry, started, ct, language)).ConfigureAwait(false);
    }

    /// <summary>The samples of a 16 kHz mono 16-bit PCM WAV, or null for anything else.</summary>
    private static WavClip? ReadClip(string? base64)
    {
        // 16,000,000 base64 characters decode to at most 12,000,000 bytes.
        if (base64 == null || base64.Length > 16_000_000) return null;
        byte[] wav;
        try { wav = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        // 44 bytes is the smallest header checked, with "RIFF" at offset 0 and "WAVE" at offset 8.
        if (wav.Length < 44 || !wav.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !wav.AsSpan(8, 4).SequenceEqual("WAVE"u8)) return null;
        // Chunks start after the 12-byte RIFF header, each with a 4-byte id and a 4-byte size.
        var at = 12;
        bool formatOk = false;
        while (at + 8 <= wav.Length)
        {
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4));
            // A negative size or one running past the end is cut to the bytes left, so a truncated
            // data chunk is still read.
            if (size < 0 || at + 8 + (long)size > wav.Length) size = wav.Length - at - 8;
            var chunk = wav.AsSpan(at + 8, size);
            // The format must be 1 (PCM) with one channel, the sample rate Wav.SampleRate, and 16
            // bits per sample at offset 14.
            if (wav.AsSpan(at, 4).SequenceEqual("fmt "u8))
                formatOk = size >= 16 && BinaryPrimitives.ReadInt16LittleEndian(chunk) == 1 && BinaryPrimitives.ReadInt16LittleEndian(chunk[2..]) == 1
                    && BinaryPrimitives.ReadInt32LittleEndian(chunk[4..]) == Wav.SampleRate && BinaryPrimitives.ReadInt16LittleEndian(chunk[14..]) == 16;
            else if (wav.AsSpan(at, 4).SequenceEqual("data"u8))
            {
                // A data chunk that comes before a valid format chunk is rejected.
                if (!formatOk) return null;
                // An odd last byte is dropped. Each sample is divided by 32767, so -32768 comes
                // out slightly below -1.
                var samples = new float[size / 2];
                for (var i = 0; i < samples.Length; i++)
                    samples[i] = BinaryPrimitives.ReadInt16LittleEndian(chunk[(i * 2)..]) / (float)short.MaxValue;
                // A data chunk with no samples gives null.
                return samples.Length == 0 ? null : new WavClip(samples);
            }
            // Chunks are padded to an even length, so a 5-byte chunk at 12 is followed by the next
            // at 26.
            at += 8 + size + (size & 1);
        }
        // A file with no data chunk gives null.
        return null;
    }

    /// <summary>The route for a skill and language: the chain of the language, else the one for any language.</summary>
    private static SkillChain ChainFor(WalletSettings settings, string skill, string? language)
    {
        // A chain for a specific language matches only when the request has a language and the
        // primary languages agree. After that comes a chain with no language, and finally a new
        // chain that sets only the skill.
        var primary = Vocabulary.PrimaryLanguage(language);
        return settings.Chains.FirstOrDefault(c => c.Skill == skill && primary != null && Vocabulary.PrimaryLanguage(c.Language) == primary)
               ?? settings.Chains.FirstOrDefault(c => c.Skill == skill && c.Language == null)
               ?? new SkillChain { Skill = skill };
    }
}
