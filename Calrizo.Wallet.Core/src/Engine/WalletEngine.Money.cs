using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Gate = TalneBex.Gate;
using Decision = TalneBex.Decision;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine
{
    /// <summary>
    /// What ReserveAsync got for one source: a failure that ends the call, a skip to the next source
    /// (with the limit that caused it), or the charge reserved at a time, with the gate's warning if any.
    /// </summary>
    private sealed record Reservation(JsonObject? Failure, bool Skipped, string? StopReason, DateTimeOffset At, decimal Charge,
        string? Warning = null);

    /// <summary>What one picture source drew, what it cost (reported, or estimated when it did not say), or why it did not.</summary>
    private sealed record Drawn(IReadOnlyList<byte[]> Pictures, decimal Cost, decimal? Reported, string? Failure);

    private sealed record FinishedPicture(string Mime, byte[] Bytes, bool Reduced);

    /// <summary>
    /// Before a source is asked: today's money for the site and the wallet (asking to raise a limit that
    /// is reached), the session budget, the TalneBex gate, and, for a paid source that asks first, the
    /// visitor. A reservation counts the charge in the session and the day until it is settled.
    /// </summary>
    private async Task<Reservation> ReserveAsync(ActivityEntry entry, GrantSession session, SiteRecord site, ITextSource source,
        RouteStep<ITextSource> step, string skill, int chars, decimal charge, DailyHold hold, DayLimits day, Route route, string key,
        CancellationToken routeCt, CancellationToken ct)
    {
        Reservation Skip(string why, string stop) { route.Add(key, source.Name + ": " + why); return new(null, true, stop, default, 0); }

        if (charge > 0)
        {
            var (ok, sitePerDay, walletPerDay) = await HoldMoneyOrRaiseAsync(session, site, hold, charge, day.SitePerDay, day.WalletPerDay, routeCt).ConfigureAwait(false);
            (day.SitePerDay, day.WalletPerDay) = (sitePerDay, walletPerDay);
            if (!ok) return Skip("over the daily limit", "money per day");
            if (session.Spent + charge > session.Budget)
                await RaiseAsync(session, site, "budget", session.Budget, session.Spent + charge, routeCt).ConfigureAwait(false);
        }

        var now = Now;
        var call = new JsonObject
        {
            ["skill"] = skill, ["at"] = GrantSession.Time(now), ["provider"] = source.ProviderKind,
            ["estimatedCost"] = Money.ToSpec(charge),
            ["input"] = new JsonObject { ["clipSeconds"] = 0, ["textChars"] = chars },
            ["params"] = new JsonObject(),
        };
        TalneBex.CheckResult check;
        await session.Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            check = Gate.CheckCall(session.Manifest.Json, session.GrantJson(), call.ToJsonString(), session.StateJson(now));
            // Under the session lock, so calls at the same time see each other's time and charge.
            if (check.Decision is Decision.Allowed or Decision.Warn)
            {
                session.CallTimes.Add(now);
                session.Spent += charge;
            }
        }
        finally { session.Gate.Release(); }

        var codes = check.Reasons.Select(r => r.Code).Distinct().ToList();
        var why = string.Join(", ", codes);
        if (check.Decision is Decision.Blocked or Decision.Ask)
        {
            GiveMoney(hold, charge);
            // Not local only rules out this source, and an exceeded budget only a paid one; a free source may follow.
            if (codes.All(c => c == "not-local")) return Skip("not local", "not local");
            if (codes.All(c => c is "budget-exceeded" or "call-cost-high" or "spend-high" or "purpose-judge-error"))
                return Skip(why, "budget per session");
            if (codes.Contains("rate-exceeded")) TellLimit(session, site, "rate", "the site's calls per minute");
            var limit = codes.Any(c => c is "rate-exceeded" or "text-too-long" or "clip-too-long" or "grant-expired");
            return new Reservation(FailedObject(entry, limit ? "limit" : "failed", why, route.All()), false, null, now, 0);
        }

        if (step.AskFirst && !site.PaidAllowed && !(session.Origin == OwnOrigin && _store.Read(s => s.Everywhere.PaidWithoutAsking)))
        {
            var answer = await AskPaidAsync(session, site, source.Name, charge, route.All(), ct).ConfigureAwait(false);
            if (answer == PaidAnswer.Refuse)
            {
                await Unreserve(session, now, charge).ConfigureAwait(false);
                GiveMoney(hold, charge);
                route.Add(key, source.Name + ": you said no");
                return new Reservation(FailedObject(entry, "refused", "paid fallback not allowed", route.All()), false, null, now, 0);
            }
            if (answer == PaidAnswer.Always)
            {
                RememberPaid(session.Origin);
                site.PaidAllowed = true;
            }
        }
        return new Reservation(null, false, null, now, charge, check.Decision == Decision.Warn ? "warn: " + why : null);
    }

    /// <summary>The real charge replaces the reserved one, in the session and in the day.</summary>
    private async Task SettleAsync(GrantSession session, DailyHold hold, Reservation reserved, decimal cost)
    {
        cost = Math.Max(0, cost);
        await session.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try { session.Spent = Math.Max(0, session.Spent + cost - reserved.Charge); }
        finally { session.Gate.Release(); }
        lock (_dailyGate)
        {
            hold.Money = Math.Max(0, hold.Money + cost - reserved.Charge);
            var (calls, money) = _held.GetValueOrDefault(hold.Origin);
            _held[hold.Origin] = (calls, Math.Max(0, money + cost - reserved.Charge));
        }
    }

    /// <summary>Hands back a reservation the call did not use: its charge and its call time.</summary>
    private async Task Unreserve(GrantSession session, DateTimeOffset at, decimal cost)
    {
        await session.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            session.Spent = Math.Max(0, session.Spent - cost);
            session.CallTimes.Remove(at);
        }
        finally { session.Gate.Release(); }
    }

    private async Task<Drawn> DrawAsync(IImageSource source, ImageRequest request, decimal each, CancellationToken routeCt, long routeDeadline,
        CancellationToken ct, TimeSpan sourceTimeout, ActivityEntry entry, GrantSession session, Reservation reserved, DailyHold hold)
    {
        try
        {
            using var cut = CancellationTokenSource.CreateLinkedTokenSource(routeCt);
            if (sourceTimeout > TimeSpan.Zero) cut.CancelAfter(Min(sourceTimeout, Remaining(routeDeadline)) is var left && left > TimeSpan.Zero ? left : TimeSpan.Zero);
            var answer = await source.GenerateImageAsync(request, cut.Token).ConfigureAwait(false);
            entry.ProviderCalled = true;
            var cost = answer.Cost ?? each * answer.Pictures.Count;
            await SettleAsync(session, hold, reserved, cost).ConfigureAwait(false);
            return new Drawn(answer.Pictures, cost, answer.Cost, null);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            var charged = e is TextSourceException { Cost: { } c } ? c : 0m;
            entry.ProviderCalled |= e is not TextSourceException { ProviderCalled: false };
            await SettleAsync(session, hold, reserved, charged).ConfigureAwait(false);
            if (e is OperationCanceledException && ct.IsCancellationRequested) throw;
            return new Drawn([], charged, null, Short(e));
        }
    }

    /// <summary>
    /// The pictures a site takes: known formats only, each within the size asked, made smaller where a
    /// shrinker can. <paramref name="dropped"/> tells that one was left out for its size.
    /// </summary>
    private List<FinishedPicture> FinishPictures(IReadOnlyList<byte[]> drawn, PictureAsk ask, out bool dropped)
    {
        dropped = false;
        var finished = new List<FinishedPicture>();
        foreach (var bytes in drawn)
        {
            if (Pictures.Detect(bytes) is not { } mime) continue;
            if (bytes.Length <= ask.MaxBytes && (ask.MaxSide == null || PictureShrinker == null))
            {
                finished.Add(new FinishedPicture(mime, bytes, false));
                continue;
            }
            var small = PictureShrinker?.Shrink(new Picture(mime, bytes), ask.MaxSide, ask.MaxBytes);
            if (small == null || small.Data.Length > ask.MaxBytes) { dropped = true; continue; }
            finished.Add(new FinishedPicture(small.Mime, small.Data, !ReferenceEquals(small.Data, bytes)));
        }
        return finished;
    }

    // ---- Today's allowance ------------------------------------------------------------------

    /// <summary>Holds one of today's calls for the origin, counting the calls logged and those running.</summary>
    private bool HoldCall(DailyHold hold, int callsPerDay)
    {
        lock (_dailyGate)
        {
            var (calls, money) = _held.GetValueOrDefault(hold.Origin);
            if (_activity.Today(Now, hold.Origin).Calls + calls >= callsPerDay) return false;
            _held[hold.Origin] = (calls + 1, money);
            hold.Calls++;
            return true;
        }
    }

    private void ReleaseHeldCall(DailyHold hold)
    {
        lock (_dailyGate)
        {
            if (hold.Calls == 0) return;
            hold.Calls--;
            var (calls, money) = _held.GetValueOrDefault(hold.Origin);
            _held[hold.Origin] = (Math.Max(0, calls - 1), money);
        }
    }

    private void GiveMoney(DailyHold hold, decimal amount)
    {
        if (amount <= 0) return;
        lock (_dailyGate)
        {
            hold.Money = Math.Max(0, hold.Money - amount);
            var (calls, money) = _held.GetValueOrDefault(hold.Origin);
            _held[hold.Origin] = (calls, Math.Max(0, money - amount));
        }
    }

    /// <summary>The call ended and is in the log: what it held goes back.</summary>
    private void ReleaseDaily(DailyHold hold)
    {
        lock (_dailyGate)
        {
            var (calls, money) = _held.GetValueOrDefault(hold.Origin);
            calls = Math.Max(0, calls - hold.Calls);
            money = Math.Max(0, money - hold.Money);
            if (calls == 0 && money == 0) _held.Remove(hold.Origin);
            else _held[hold.Origin] = (calls, money);
            (hold.Calls, hold.Money) = (0, 0);
        }
    }

    /// <summary>
    /// Holds money of today for a call, within the site's and the wallet's limits. A limit that is
    /// reached is offered to the visitor to raise; a raise is stored and the hold tried again.
    /// </summary>
    private async Task<(bool Ok, decimal SitePerDay, decimal WalletPerDay)> HoldMoneyOrRaiseAsync(GrantSession session, SiteRecord site,
        DailyHold hold, decimal cost, decimal sitePerDay, decimal walletPerDay, CancellationToken ct)
    {
        while (true)
        {
            decimal siteToday, walletToday;
            lock (_dailyGate)
            {
                var now = Now;
                siteToday = _activity.Today(now, hold.Origin).Money + _held.GetValueOrDefault(hold.Origin).Money;
                walletToday = _activity.Today(now).Money + _held.Values.Sum(h => h.Money);
                if (siteToday + cost <= sitePerDay && walletToday + cost <= walletPerDay)
                {
                    var (calls, money) = _held.GetValueOrDefault(hold.Origin);
                    _held[hold.Origin] = (calls, money + cost);
                    hold.Money += cost;
                    return (true, sitePerDay, walletPerDay);
                }
            }

            var siteOver = siteToday + cost > sitePerDay;
            var raised = await AskRaiseAsync(session, siteOver ? "site" : "wallet", "money per day",
                siteOver ? sitePerDay : walletPerDay, (siteOver ? siteToday : walletToday) + cost, ct).ConfigureAwait(false);
            if (raised is not { } value)
            {
                TellLimit(session, site, "money per day", (siteOver ? "its money per day, " + Money.Show(sitePerDay) : "your wallet's money per day, " + Money.Show(walletPerDay)));
                return (false, sitePerDay, walletPerDay);
            }
            if (siteOver)
            {
                sitePerDay = value;
                _store.Update(s => Site(s, hold.Origin).PerDay = Money.ToSpec(value));
            }
            else
            {
                walletPerDay = value;
                _store.Update(s => s.Limits.WalletPerDay = Money.ToSpec(value));
            }
        }
    }

    /// <summary>Offers to raise the session budget when a call would pass it; a raise holds for the site's next sessions too.</summary>
    private async Task<bool> RaiseAsync(GrantSession session, SiteRecord site, string kind, decimal current, decimal needed, CancellationToken ct)
    {
        var raised = await AskRaiseAsync(session, "site", kind == "budget" ? "budget per session" : kind, current, needed, ct).ConfigureAwait(false);
        if (raised is not { } value || value <= current) return false;
        await session.Gate.WaitAsync(ct).ConfigureAwait(false);
        try { session.Budget = Math.Max(session.Budget, value); }
        finally { session.Gate.Release(); }
        if (session.Origin != OwnOrigin) _store.Update(s => Site(s, session.Origin).Budget = Money.ToSpec(value));
        site.Budget = Money.ToSpec(value);
        return true;
    }

    /// <summary>The small "raise the cap" form: up to three preset steps that cover what is needed.</summary>
    private Task<decimal?> AskRaiseAsync(GrantSession session, string whose, string name, decimal current, decimal needed, CancellationToken ct)
    {
        var raises = Money.Steps.Where(s => s >= needed && s > current).Take(3).ToList();
        if (raises.Count == 0) raises.Add(Math.Ceiling(needed * 100) / 100);
        return _ui.AskRaiseAsync(new RaiseModel(session.Origin, Shown(session.Origin), whose, name, Money.Show(current),
            raises.Select(r => new RaiseChoice(Money.Show(current), Money.Show(r), r)).ToList(), "limits"), ct);
    }

    /// <summary>Tells the visitor, once a session for each limit, that a limit stopped the site's call.</summary>
    private void TellLimit(GrantSession session, SiteRecord site, string kind, string what)
    {
        lock (session.Told)
            if (!session.Told.Add(kind)) return;
        _ui.ShowInfo(new InfoModel("Limit reached", Shown(session.Origin) + " reached " + what + ". The wallet answered it with a refusal.",
            "Limits", "limits"));
    }

    /// <summary>The site's host as the visitor reads it; "The wallet" for the wallet's own calls.</summary>
    private static string Shown(string origin) => Origins.TryParse(origin, out var host, out _) ? host : "The wallet";

    /// <summary>Asks before a paid source runs for a site.</summary>
    private Task<PaidAnswer> AskPaidAsync(GrantSession session, SiteRecord site, string sourceName, decimal cost, IReadOnlyList<string> tried,
        CancellationToken ct)
    {
        var why = tried.Count > 0 ? "Tried first: " + string.Join("; ", tried) + "." : "It is the first model this site may use.";
        return _ui.AskPaidAsync(new PaidModel(session.Origin, Shown(session.Origin), sourceName, cost, why), ct);
    }
}
