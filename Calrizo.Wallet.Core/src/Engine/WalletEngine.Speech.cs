/*
 * Transcribes one site's audio clip by walking an ordered plan of speech sources until one returns
 * text. For each source it first holds money against the daily limits, which may prompt for a
 * raise. It then asks the gate to check the call while holding session.Gate, and that check
 * records the call time and adds the estimated cost to session.Spent. Before a paid step it may
 * ask the person, and then it calls the source under its own timeout. Per-source failures go into
 * a trail and the next source is tried, while some gate blocks end the whole call with a failed
 * entry carrying that trail.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Gate = TalneBex.Gate;
using Decision = TalneBex.Decision;
using Reason = TalneBex.Reason;

namespace Calrizo.Wallet.Engine;

/// <summary>The prompt shown to the person holding the microphone when a site's request needs their say.</summary>
public sealed record GuardPrompt(string Origin, string? Host, bool ForPurpose, string? Purpose,
    string? Request, IReadOnlyList<GuardFinding> Findings, string? Agent);

public sealed partial class WalletEngine
{
    /// <summary>Run one site's transcribe call. The clip in, the first answering source's text out.</summary>
    private async Task<JsonNode> TranscribeAsync(GrantSession session, string skill, WavClip clip, double seconds,
        SiteRecord site, DailyHold hold, decimal sitePerDay, decimal walletPerDay, ActivityEntry entry, long started,
        CancellationToken ct, string? language = null, SkillChain? chainOverride = null,
        IReadOnlyList<ISpeechSource>? sourceOverride = null)
    {
        var origin = session.Origin;
        var settings = _store.Snapshot();
        var chain = chainOverride ?? ChainFor(settings, skill, language);
        var sources = sourceOverride ?? _speechSources;
        var plan = Router.Plan(chain, sources, IsOn, language);
        // The plan judges sources against the single settings snapshot taken above, so a change
        // made mid-call does not affect this one.
        bool IsOn(string id) => settings.IsOn(id);
        string IdOf(ISpeechSource s) => s.Id;
        var trail = new Route();
        // Only sources skipped as turned off are written to the trail; other skip reasons leave no
        // trace.
        foreach (var s in plan.Skipped.Where(k => k.Why == "turned off")) trail.Add(IdOf(s.Source), $"{s.Source.Name}: turned off");
        var parameters = new JsonObject();
        if (language != null) parameters["language"] = language;
        // Keeps the first limit that made a source be passed over, so that if nothing answers the
        // result is reported as "limit" rather than "failed".
        string? limitMark = null;

        var steps = await OnlyLoadedAsync(plan.Steps, s => s.Source,
            (src, why) => trail.Add(IdOf((ISpeechSource)src), $"{((ISpeechSource)src).Name}: {why}"), ct).ConfigureAwait(false);

        // This deadline bounds only the money-hold and raise steps; the gate wait, the paid prompt
        // and the source call use ct.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromSeconds((session.Limits ?? TextLimits.Defaults).CallSeconds));
        foreach (var step in steps)
        {
            var source = step.Source;
            var cost = source.EstimateCost(clip.Seconds);
            if (cost > 0)
            {
                var (okMoney, raisedSitePerDay, raisedWalletPerDay) = await HoldMoneyOrRaiseAsync(session, site, hold, cost,
                    sitePerDay, walletPerDay, budget.Token).ConfigureAwait(false);
                sitePerDay = raisedSitePerDay; walletPerDay = raisedWalletPerDay;
                // A refused hold skips just this source, so a cheaper or free source later in the
                // plan can still answer.
                if (!okMoney) { trail.Add(IdOf(source), $"{source.Name}: over the daily limit"); limitMark ??= "money per day"; continue; }
            }
            if (cost > 0 && session.Spent + cost > session.Budget)
                await RaiseAsync(session, site, "budget", session.Budget, session.Spent + cost, budget.Token).ConfigureAwait(false);

            var now = Now;
            var call = new JsonObject
            {
                ["skill"] = skill, ["at"] = GrantSession.Time(now), ["provider"] = source.ProviderKind,
                ["estimatedCost"] = Money.ToSpec(cost),
                ["input"] = new JsonObject { ["clipSeconds"] = seconds, ["textChars"] = 0 },
                ["params"] = parameters.DeepClone(),
            };
            string callJson = call.ToJsonString();
            Decision decision; Reason[] reasons;
            // The check and the reservation happen under one lock, so a parallel call sees this
            // call's time and cost before it runs its own check.
            await session.Gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var check = Gate.CheckCall(session.Manifest.Json, session.GrantJson(), callJson, session.StateJson(now));
                decision = check.Decision; reasons = check.Reasons.ToArray();
                // Allowed and Warn both reserve before the source runs, so every later exit that
                // does not use the source must call Unreserve.
                if (decision is Decision.Allowed or Decision.Warn)
                { session.CallTimes.Add(now); session.Spent += cost; }
            }
            finally { session.Gate.Release(); }
            var why = string.Join(", ", reasons.Select(r => r.Code).Distinct());
            if (decision == Decision.Blocked)
            {
                // The block counts as per-source only when every reason is not-local; mixed
                // reasons fall through and end the call.
                if (reasons.All(r => r.Code == "not-local")) { trail.Add(IdOf(source), $"{source.Name}: not local"); continue; }
                // These codes concern the call or grant rather than the source, so trying another
                // source is pointless and the call ends as "limit".
                if (reasons.Any(r => r.Code is "rate-exceeded" or "clip-too-long" or "text-too-long" or "grant-expired"))
                {
                    if (reasons.Any(r => r.Code == "rate-exceeded")) TellLimit(session, site, "rate", "the site's calls per minute");
                    return Failed(entry, "limit", why, trail.All());
                }
                return Failed(entry, "failed", why, trail.All());
            }
            // Ask reserved nothing above; the source is skipped and "budget per session" becomes
            // the fallback limit reason.
            if (decision == Decision.Ask)
            { trail.Add(IdOf(source), $"{source.Name}: {why}"); limitMark ??= "budget per session"; continue; }

            // Once "Always" is given, the flag set on the site record stops later steps in this
            // same call from asking again.
            if (step.AskFirst && !site.PaidAllowed)
            {
                var answer = await AskPaidAsync(session, site, source.Name, cost, trail.All(), ct).ConfigureAwait(false);
                if (answer == PaidAnswer.Refuse)
                {
                    await Unreserve(session, now, cost).ConfigureAwait(false);
                    trail.Add(IdOf(source), $"{source.Name}: you said no");
                    return Failed(entry, "refused", "paid fallback not allowed", trail.All());
                }
                if (answer == PaidAnswer.Always) { RememberPaid(origin); site.PaidAllowed = true; }
            }

            var srcStarted = Stopwatch.GetTimestamp();
            Transcript transcript;
            try
            {
                using var sourceCut = CancellationTokenSource.CreateLinkedTokenSource(ct);
                sourceCut.CancelAfter(SourceTimeout);
                entry.ProviderCalled = true;
                transcript = await source.TranscribeAsync(clip.Samples, language, sourceCut.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                await Unreserve(session, now, cost).ConfigureAwait(false);
                // Only cancellation by the caller is rethrown with its original stack. A
                // SourceTimeout expiry counts as a source failure and the loop moves on, and in
                // both cases the reservation is undone first.
                if (e is OperationCanceledException && ct.IsCancellationRequested) ExceptionDispatchInfo.Capture(e).Throw();
                trail.Add(IdOf(source), $"{source.Name}: {Short(e)}");
                continue;
            }

            // CancellationToken.None keeps the real-cost correction from being skipped once the
            // source has already run.
            await session.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            // Swaps the estimate for the real cost, floored at zero: Spent 0.50 with estimate 0.20
            // and actual 0.05 becomes 0.35.
            try { session.Spent = Math.Max(0, session.Spent + transcript.Cost - cost); }
            finally { session.Gate.Release(); }

            string text = transcript.Text.Trim();
            if (text.Length > MaxTextChars) text = text[..MaxTextChars];

            entry.Outcome = "ok";
            entry.Source = transcript.Detail is null ? source.Name : $"{source.Name} · {transcript.Detail}";
            // Sources recorded in the trail before this one form the chain, e.g. "A → B → C".
            var before = trail.Before(IdOf(source));
            entry.Fallback = before.Count > 0 ? $"{string.Join(" → ", before)} → {source.Name}" : null;
            entry.Cost = Money.ToSpec(transcript.Cost);
            entry.Milliseconds = (int)Stopwatch.GetElapsedTime(srcStarted).TotalMilliseconds;
            entry.Note = decision == Decision.Warn ? $"warn: {why}" : null;
            Log(entry);
            return new JsonObject
            {
                ["ok"] = true, ["output"] = new JsonObject { ["text"] = text },
                ["receipt"] = new JsonObject { ["cost"] = Money.ToReceipt(transcript.Cost),
                                               ["provider"] = ProviderReceipt(source.ProviderKind) },
            };
        }

        entry.Milliseconds = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // plan.Steps counts steps before unloaded sources were dropped, so a plan whose sources
        // all failed to load reports "no source answered".
        return limitMark != null
            ? Failed(entry, "limit", limitMark, trail.All())
            : Failed(entry, "failed", plan.Steps.Count == 0 ? "no source for this language" : "no source answered", trail.All());
    }
}
