/*
 * Handles a site's request for a grant, writing each outcome as an activity entry through Done. It
 * rejects bad origins, over-rate quiet requests and missing, oversized or invalid manifests, then
 * reads the stored site record. If the request adds nothing new and the site decides on its own,
 * the grant is issued at once. A request made without a click only raises a quiet badge. Any other
 * request goes to a visitor prompt that callers from the same origin share; it is kept in _asking
 * under _askGate and cancelled once its last waiter leaves.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using TalneBex;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine
{
    public async Task<JsonNode> BySiteAsync(string origin, string via, bool userActivation, bool handed, bool renewal, JsonObject payload, CancellationToken ct, string linkSession = null)
    {
        var entry = new ActivityEntry { Origin = origin, Kind = "request", Via = via,
            Note = (userActivation ? "after a click" : "without a click") + (handed ? "; pasted by hand" : "")};
        if (!Origins.TryParse(origin, out var canonical, out var insecure))
            return Done(entry, "invalid", "origin not allowed");
        // Only requests with no payment link, no renewal and no click are rate limited. When
        // WithinRequestRate refuses and its limit is false, the call returns null and writes no
        // entry.
        if ((via == null & !renewal && !userActivation) && !WithinRequestRate(origin, out var limit))
            return limit == false ? null
                : Done(entry, "limit", "more than " + RequestsPerMinutePerOrigin + " requests in a minute: the others are not written down");
        var manifestNode = payload["manifest"] as JsonObject;
        if (manifestNode is null) return Done(entry, "invalid", "no manifest");
        var manifestText = manifestNode.ToJsonString();
        if (manifestText.Length > MaxManifestChars) return Done(entry, "invalid", "manifest too large");
        var validation = Manifest.Validate(manifestText);
        if (!validation.Ok)
            return Done(entry, "invalid", "manifest: " + string.Join(", ", validation.Errors.Select(e => e.Code).Distinct()));
        var asked = RequestedManifest.From(manifestNode);

        PauseIfDue(origin);
        var site = _store.Read(s => s.Sites.FirstOrDefault(x => x.Origin == origin)) ?? new SiteRecord { Origin = origin };
        // The stored LastRequest is refreshed at most once a minute: a request 30 seconds after
        // the last one leaves it as it was.
        if (site.LastRequest is not { } lastSeen || Now - lastSeen >= TimeSpan.FromMinutes(1))
            _store.Update(s => { var r = s.Sites.FirstOrDefault(x => x.Origin == origin); (r ?? new SiteRecord { Origin = origin }).LastRequest = Now; });
        if (site.Status == SiteStatus.Blocked) return Done(entry, "blocked", "blocked site: no notice");
        if (site.Status == SiteStatus.Declined) return Done(entry, "declined", "declined site: no notice");

        var (skills, models, goalChanged) = Difference(site, asked);
        var snap = _store.Snapshot();
        // A request counts as unchanged only if the site is allowed and the request adds no skill,
        // model, goal, model prompt, raised limit or agent goal change. Only then may the auto
        // path below skip the visitor.
        var unchanged = site.Status == SiteStatus.Allowed && skills.Count == 0 && models.Count == 0 && !goalChanged
                        && !ModelsNeedAsking(site, asked, snap) && !LimitsRaised(site, asked, snap.Limits)
                        && !AgentGoalChanged(site, asked, snap);

        // Payment-link requests are decided on their own only when they are renewals.
        if (unchanged && site.AutoDecide && !site.Paused && (via == null || renewal))
        {
            var grant = Grant(origin, asked, site.Skills, Money.Parse(site.Budget, 0.20m));
            if (grant is null) return Done(entry, "invalid", "nothing to grant");
            var warmed = await WarmBeforeResolveAsync(grant, canonical, false, ct).ConfigureAwait(false);
            entry.Note = (userActivation ? "after a click" : "without a click") + "; decided on its own" + Ready(warmed);
            return Done(entry, "auto", null, grant.ToResult());
        }
        if (!userActivation)
        {
            _store.Update(s =>
            {
                var r = s.Sites.FirstOrDefault(x => x.Origin == origin);
                // A quiet request from an unknown origin adds that origin's record, so its unseen
                // time and quiet count are kept.
                var held = r ?? (s.AddSite(new SiteRecord { Origin = origin }), s.Sites.First(x => x.Origin == origin)).Item2;
                (held.UnseenAt, held.QuietRequests) = (Now, held.QuietRequests + 1);
            });
            Interlocked.Increment(ref _unseenQuiet);
            _ui.QuietRequest(origin);
            SitesChanged?.Invoke();
            return Done(entry, "held", "without a click: quiet badge only");
        }

        // One gather at a time per origin: an app that asks for the same grant twice
        // waits for the answer to the first instead of a second panel.
        SharedAsk ask;
        lock (_askGate)
        {
            // The empty branch reuses the pending ask found by TryGetValue. A finished ask is
            // replaced, so a later request gets a fresh panel.
            if (via == null && _asking.TryGetValue(origin, out ask) && !ask.Answer.IsCompleted) { /* join this one */ }
            else
            {
                ask = new SharedAsk();
                if (via == null) _asking[origin] = ask;   // payment links have their own buttons and never coalesce
                var shared = ask;
                ask.Answer = AskVisitorAsync(origin, canonical, insecure, asked, via, linkSession, handed, ask.Cancel.Token);
                // The removal checks identity, so a finished ask never evicts a newer one
                // registered for the same origin.
                _ = ask.Answer.ContinueWith(_ => { lock (_askGate) if (ReferenceEquals(_asking.GetValueOrDefault(origin), shared)) _asking.Remove(origin); },
                                            TaskScheduler.Default);
            }
            // Every caller, first or joining, is counted, so the panel is cancelled only when the
            // last one leaves.
            ask.Waiters += 1;
        }
        int left = 0;
        Action gone = () =>
        {
            // Set by Leave or the cancel, whichever comes first, so this caller is counted out once.
            if (Interlocked.Exchange(ref left, 1) == 1) return;   // a panel that ended on its own is not the origin closing
            lock (_askGate) if (ask.Waiters > 0 && --ask.Waiters == 0)
            {
                if (via == null && _asking.TryGetValue(origin, out var cur) && ReferenceEquals(cur, ask))
                    _asking.Remove(origin);
                ask.Cancel.Cancel();   // nobody is still waiting on it: such a panel has no one to answer
            }
        };
        using var unregister = ct.Register(gone);

        // WaitAsync ends only this caller's wait on cancellation; the shared answer keeps running
        // for the other waiters.
        try { return await ask.Answer.WaitAsync(ct).ConfigureAwait(false); }
        // The cancelled wait can end, and the using drop the callback, before the callback ran: then it is counted here.
        finally { if (ct.IsCancellationRequested) gone(); Leave(ask, ref left); }
    }
}
