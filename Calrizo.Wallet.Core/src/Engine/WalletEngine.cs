/*
 * Handles picture generation for a site and turns the wallet's own failed calls into plain
 * sentences for the user. ImageCallAsync checks the request: the grant, prompt, count, aspect,
 * size bounds and base64 reference pictures. It then narrows the granted sources to those that
 * still fit, takes per-origin picture slots and holds one daily call before handing off to
 * RoutePicturesAsync. The router tries the planned sources in order under a route deadline. For
 * each source it takes a busy slot, reserves money and draws, then shrinks or filters the
 * pictures, logs the entry and returns the JSON answer. Picture bytes go into the caller's
 * collection, and the daily hold and undelivered slots are handed back in finally blocks.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

public sealed partial class WalletEngine
{
    /// <summary>
    /// The skill only picks "speech model" or "text model", and a non-blank fallback chain is
    /// appended as its own sentence. For example, note "no source answered" with skill
    /// "audio.transcribe" and fallback "A → B" gives "No speech model answered. A → B."
    /// </summary>
    internal static string PlainOwnFailure(string skill, ActivityEntry entry, string? language)
    {
        var model = skill == "audio.transcribe" ? "speech model" : "text model";
        var fallback = string.IsNullOrWhiteSpace(entry.Fallback) ? "" : " " + entry.Fallback + ".";
        // A null note counts as empty, so the last arm shows the entry's outcome in the brackets
        // instead.
        var note = entry.Note ?? "";
        // Arm order matters: exact notes first, then a refused outcome, then the "text too long"
        // prefix. A refused entry whose note starts with "text too long" therefore reads as
        // refused.
        return note switch
        {
            "no source for this language" => language == null
                ? "No speech model that takes any language is set up (or none runs on this computer). Add one in My models, or choose a language on the Everywhere page."
                : "None of your speech models is set up for " + language + ". Add one in My models, or set the language to automatic on the Everywhere page.",
            "no source can do text.generate" => "No text model is set up. Add one in My models.",
            "no source answered" => "No " + model + " answered." + fallback,
            "calls per day for this site" or "budget per session" or "money per day" or "calls per day"
                => "The wallet reached today's limit for Everywhere (see Limits)." + fallback,
            "text route timed out" => "The " + model + " took too long." + fallback,
            "paid fallback not allowed" => "A paid source was the only one left and you said no.",
            "nothing was recorded" => "Nothing was recorded.",
            _ when entry.Outcome == "refused" => "The wallet refused this call." + fallback,
            _ when note.StartsWith("text too long", StringComparison.Ordinal)
                => "The text is too long for the wallet's limits.",
            _ => "The " + model + " did not answer (" + (note.Length == 0 ? entry.Outcome : note) + ")." + fallback,
        };
    }

    /// <summary>
    /// Records the user's yes to paid sources. The wallet's own origin keeps it in the Everywhere
    /// settings, and any other origin gets a flag on its site record.
    /// </summary>
    private void RememberPaid(string origin)
    {
        if (origin == OwnOrigin)
        {
            _store.Update(s => s.Everywhere.PaidWithoutAsking = true);
        }
        else
        {
            _store.Update(s => Site(s, origin).PaidAllowed = true);
        }
    }

    public IPictureShrinker? PictureShrinker { get; set; }

    /// <summary>
    /// A sliding one-minute window per origin that takes all or nothing. With 18 recent timestamps,
    /// asking for 4 makes 22 &gt; 20, so it is refused and nothing is added; asking for 2 makes
    /// exactly 20 and is allowed.
    /// </summary>
    private bool TakePictureSlots(string origin, int count)
    {
        lock (_pictureGate)
        {
            var now = Now;
            if (!_pictureTimes.TryGetValue(origin, out var list))
            {
                _pictureTimes[origin] = list = [];
            }

            // Old timestamps are pruned before counting, so the window slides instead of resetting
            // each minute.
            list.RemoveAll(t => now - t >= TimeSpan.FromMinutes(1));
            if (list.Count + count > 20)
            {
                return false;
            }

            for (var i = 0; i < count; i++)
            {
                list.Add(now);
            }

            return true;
        }
    }

    // The slots reserved but never delivered -- the count above what the sources drew -- leave the minute
    // again, so a site that asked for four and received one can ask for three more now.
    private void GivePictureSlots(string origin, int count)
    {
        if (count <= 0)
        {
            return;
        }

        lock (_pictureGate)
        {
            if (_pictureTimes.TryGetValue(origin, out var list))
            {
                // The newest timestamps at the end of the list are removed, and the count is
                // capped at the list size. With 5 entries and count 7 this is RemoveRange(0, 5).
                list.RemoveRange(Math.Max(0, list.Count - count), Math.Min(count, list.Count));
            }
        }
    }

    // image.generate: the granted picture sources for the named model, failing over in order. The caller's
    // picture allowance is checked first, and the result goes through the same reservation, receipt, usage
    // log and limits as text and speech.
    private async Task<JsonNode?> ImageCallAsync(ActivityEntry entry, GrantSession session, SiteRecord site, JsonObject payload, long started, CancellationToken ct, ICollection<byte[]>? pictures)
    {
        // Without a collection the picture bytes have nowhere to go, so the call is refused before
        // any input is read.
        if (pictures == null)
        {
            return Failed(entry, "failed", "this transport carries no pictures");
        }

        IReadOnlyList<GrantedModel>? grantedModels;
        // The skill must be in the grant and have a models list; either one missing refuses the
        // call.
        if (!session.Skills.Contains("image.generate") || !session.Models.TryGetValue("image.generate", out grantedModels))
        {
            return Failed(entry, "failed", "no picture models were granted");
        }

        if (payload["input"] is not JsonObject input)
        {
            return Failed(entry, "invalid", "no input");
        }

        var limits = session.Limits ?? TextLimits.Defaults;
        var prompt = Str(input["prompt"]);
        // A whitespace-only prompt is refused. The length is counted in characters against the
        // session limits, or the defaults when the session has none.
        if (prompt == null || string.IsNullOrWhiteSpace(prompt))
        {
            return Failed(entry, "invalid", "no prompt in the input");
        }

        if (prompt.Length > limits.InputChars)
        {
            return Failed(entry, "invalid", "text too long for the wallet: at most " + limits.InputChars + " characters", null, "limit");
        }

        // A missing count means 1. A count that is present but not an integer becomes 0 and fails
        // the 1 to 4 range check.
        var count = input["count"] != null ? Int(input["count"]) ?? 0 : 1;
        if (count is < 1 or > 4)
        {
            return Failed(entry, "invalid", "count must be 1 to " + 4);
        }

        string? aspect = null;
        if (input["aspect"] is { } aspectNode)
        {
            aspect = Str(aspectNode);
            if (aspect == null || !Pictures.Aspects.Contains(aspect))
            {
                return Failed(entry, "invalid", "aspect is not one of " + string.Join(", ", Pictures.Aspects.Order()));
            }
        }

        // maxSide applies only when given and is clamped to 64..4096. maxBytes defaults to
        // 1,000,000, so a request for 50,000 becomes 100,000.
        int? maxSide = Int(input["maxSide"]) is { } side ? Math.Clamp(side, 64, 4096) : null;
        var maxBytes = Math.Clamp(Int(input["maxBytes"]) ?? 1_000_000, 100_000, 3_000_000); // 100 KB .. 3 MB

        // Reference pictures: the byte limits are read from what was decoded, not from the base64 length.
        var references = new List<Picture>();
        if (input["references"] is { } referencesNode)
        {
            if (referencesNode is not JsonArray referenceList)
            {
                return Failed(entry, "invalid", "references is not a list");
            }

            if (referenceList.Count > 4)
            {
                return Failed(entry, "limit", "more than " + 4 + " references", null, "limit");
            }

            var decoded = 0;
            foreach (var node in referenceList)
            {
                var data = Str(node?["data"]);
                if (data == null)
                {
                    return Failed(entry, "invalid", "a reference has no data");
                }

                // The base64 text is about 4/3 characters a byte, so an over-long text is refused before
                // it is decoded.
                if (data.Length > 1_333_336)
                {
                    return Failed(entry, "limit", "a reference is over " + 1_000_000 + " bytes", null, "limit");
                }

                // The buffer holds the largest decode the text could give, plus slack; the real
                // size comes back from TryFromBase64String. For example, 8 characters give a
                // 9-byte buffer, of which at most 6 bytes are filled.
                var bytes = new byte[data.Length / 4 * 3 + 3];
                if (!Convert.TryFromBase64String(data, bytes, out var length))
                {
                    return Failed(entry, "invalid", "a reference is not base64");
                }

                // The per-reference cap is enforced on the decoded size, and the running total
                // caps all references together at 3,000,000 bytes.
                if (length > 1_000_000)
                {
                    return Failed(entry, "limit", "a reference is over " + 1_000_000 + " bytes", null, "limit");
                }

                decoded += length;
                if (decoded > 3_000_000)
                {
                    return Failed(entry, "limit", "the references are over " + 3_000_000 + " bytes together", null, "limit");
                }

                // The format comes from the decoded bytes themselves. The stored copy is trimmed
                // to the exact decoded length, dropping the buffer's slack.
                var mime = Pictures.Detect(bytes.AsSpan(0, length));
                if (mime == null)
                {
                    return Failed(entry, "invalid", "a reference is not a PNG, JPEG, WebP or GIF picture");
                }

                references.Add(new Picture(mime, bytes.AsSpan(0, length).ToArray()));
            }
        }

        // params is optional, but the model named in it is required and must equal a granted Ref
        // exactly.
        var given = payload["params"] is JsonObject chosen ? chosen : new JsonObject();
        var wanted = Str(given["model"]);
        if (wanted == null)
        {
            return Failed(entry, "invalid", "no model named for the pictures");
        }

        var granted = grantedModels.Where(g => g.Ref == wanted).ToList();
        if (granted.Count == 0)
        {
            return Failed(entry, "invalid", "no such picture model for this site: " + wanted);
        }

        var spec = session.Manifest.Skill("image.generate")?.Models;
        // This reads under the store the deduplicated source ids of the matching grants. It keeps
        // those still in settings that offer image.generate under the manifest's model spec. When
        // references are given, a source must also list "image" among its inputs.
        var fitting = _store.Read(settings => granted.SelectMany(g => g.SourceIds).Distinct(StringComparer.Ordinal)
            .Where(id =>
            {
                var offered = settings.Sources.FirstOrDefault(x => x.Id == id);
                return offered != null && Offers(spec, offered, "image.generate")
                    && (references.Count == 0 || FactsOf(offered, _textSources.FirstOrDefault(t => t.Id == id)).Input?.Contains("image") == true);
            }).ToHashSet(StringComparer.Ordinal));
        if (fitting.Count == 0)
        {
            return Failed(entry, "failed", references.Count > 0 ? "the model does not read pictures" : "the model no longer fits this site");
        }

        // The chain keeps the grant order after deduplication, and every stop asks before a paid
        // source is used.
        var chain = new SkillChain
        {
            Skill = "image.generate",
            Stops = granted.SelectMany(g => g.SourceIds).Distinct(StringComparer.Ordinal).Where(fitting.Contains)
                .Select(id => new ChainStop { SourceId = id, AskBeforePaid = true }).ToList(),
        };

        // Only sources that implement IImageSource and passed the fitting check are handed to the
        // router.
        var pictureSources = _textSources.Where(s => s is IImageSource && fitting.Contains(s.Id)).ToList();

        // The allowance, before any money is reserved or call made: at most 4 at a time, 20 a minute.
        if (!TakePictureSlots(session.Origin, count))
        {
            return Failed(entry, "limit", "more than " + 20 + " pictures a minute", null, "limit");
        }

        // delivered stays 0 on any failure or exception, so the outer finally gives every slot
        // back.
        var delivered = 0;
        try
        {
            // The site's own per-day values win over the wallet-wide site limits. Unparseable
            // money falls back to 0.20 for the site and 1.00 for the wallet.
            var (sitePerDay, callsPerDay, walletPerDay) = _store.Read(s => (
                Money.Parse(site.PerDay ?? s.Limits.SitePerDay, 0.20m),
                site.CallsPerDay ?? s.Limits.SiteCallsPerDay,
                Money.Parse(s.Limits.WalletPerDay, 1.00m)));
            var hold = new DailyHold(session.Origin);
            if (!HoldCall(hold, callsPerDay))
            {
                TellLimit(session, site, "calls per day", callsPerDay + " calls a day for this site");
                return Failed(entry, "limit", "calls per day for this site");
            }

            try
            {
                var ask = new PictureAsk(new ImageRequest(prompt, references, count, aspect), maxSide, maxBytes);
                var answer = await RoutePicturesAsync(entry, session, site, ask, chain, pictureSources, wanted, callsPerDay, sitePerDay, walletPerDay, hold, started, ct, pictures).ConfigureAwait(false);
                // Only a successful answer counts as delivered, using the number of image entries
                // in its output.
                if (answer["ok"]?.GetValue<bool>() == true)
                {
                    delivered = answer["output"]!["images"]!.AsArray().Count;
                }

                // A cancelled call that delivered nothing is reported as cancelled.
                if (ct.IsCancellationRequested && delivered == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }

                return answer;
            }
            finally
            {
                ReleaseDaily(hold);
            }
        }
        finally
        {
            // Only slots that were not delivered go back; a request for 4 that delivered 1 returns
            // 3 slots.
            GivePictureSlots(session.Origin, count - delivered);
        }
    }

    private async Task<JsonObject> RoutePicturesAsync(
        ActivityEntry entry, GrantSession session, SiteRecord site, PictureAsk ask, SkillChain chain,
        IReadOnlyList<ITextSource> sources, string modelRef, int callsPerDay, decimal sitePerDay, decimal walletPerDay,
        DailyHold hold, long started, CancellationToken ct, ICollection<byte[]> pictures)
    {
        // The linked source lets the route deadline stop the work without cancelling the caller's
        // token, which is later used to tell a timeout from a cancel.
        using var routeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The budget is the TextRouteTimeout override or the session's CallSeconds. A zero or
        // negative budget sets no timer and leaves the deadline at long.MaxValue.
        var budget = TextRouteTimeout ?? TimeSpan.FromSeconds((session.Limits ?? TextLimits.Defaults).CallSeconds);
        var sourceTimeout = TextSourceTimeout ?? budget;
        if (budget > TimeSpan.Zero)
        {
            routeTimeout.CancelAfter(budget);
        }

        // The deadline is kept in Stopwatch ticks so Remaining can bound each busy wait and the
        // loop check.
        var routeDeadline = budget > TimeSpan.Zero ? Stopwatch.GetTimestamp() + (long)(budget.TotalSeconds * Stopwatch.Frequency) : long.MaxValue;
        var routeCt = routeTimeout.Token;
        var request = ask.Request;
        var day = new DayLimits(sitePerDay, walletPerDay);
        var settings = _store.Snapshot();
        var plan = Router.PlanText(chain, sources, id => SourceOn(settings, id), null, true);
        var route = new Route();
        // Sources skipped as turned off are still written to the route, so they show up in the
        // fallback chain and the failure details.
        foreach (var skipped in plan.Skipped.Where(k => k.Why == "turned off"))
        {
            route.Add(RouteKey(settings, skipped.Source), skipped.Source.Name + ": turned off");
        }

        string? stopReason = null;
        var droppedForSize = false;
        var totalCost = 0m;
        try
        {
            // Steps whose source is not loaded are filtered out first, and each of them is noted
            // in the route.
            var stepsAvailable = await OnlyLoadedAsync(plan.Steps, s => s.Source, (source, message) => NoteNotLoaded(route, source, message), routeCt).ConfigureAwait(false);
            foreach (var step in stepsAvailable)
            {
                if (routeCt.IsCancellationRequested || budget > TimeSpan.Zero && Remaining(routeDeadline) <= TimeSpan.Zero)
                {
                    break;
                }

                if (step.Source is not IImageSource source)
                {
                    continue;
                }

                // The first call's hold was taken in ImageCallAsync. Once a provider has been
                // called, each further source needs its own hold, and a refusal ends the route
                // with a calls-per-day reason.
                if (entry.ProviderCalled && !HoldCall(hold, callsPerDay))
                {
                    stopReason ??= "calls per day";
                    route.Add(RouteKey(settings, source), source.Name + ": calls per day limit");
                    break;
                }

                // One semaphore per source id is shared by all calls. It is sized on first use, so
                // the source's paid flag at that moment fixes its width.
                var busy = _busy.GetOrAdd(source.Id, _ => source.Paid ? new SemaphoreSlim(4, 4) : new SemaphoreSlim(1, 1)); // one call at a time -- four at once for a paid source
                // The wait for a busy source never runs past the route deadline.
                var wait = budget > TimeSpan.Zero ? Min(BusyWait, Remaining(routeDeadline)) : BusyWait;
                var noSlot = wait <= TimeSpan.Zero || !await busy.WaitAsync(wait, routeCt).ConfigureAwait(false);
                if (noSlot)
                {
                    // The extra hold taken for this source is returned, because it will not be
                    // called.
                    if (entry.ProviderCalled)
                    {
                        ReleaseHeldCall(hold);
                    }

                    route.Add(RouteKey(settings, source), source.Name + ": busy (one call at a time)");
                    continue;
                }

                try
                {
                    decimal each;
                    try
                    {
                        // A failing estimate falls back to 0.02 each for a paid source and 0 for a
                        // free one.
                        each = SafeEstimate(source.EstimateImageCost(request), source.Paid);
                    }
                    catch (Exception ex) when (ex is not OutOfMemoryException)
                    {
                        each = source.Paid ? 0.02m : 0m; // a bad adapter estimate may not stop a source the caller said is free
                    }

                    // The reservation covers every picture asked for, capped at 1000. For example,
                    // 0.04 each for 4 pictures reserves 0.16.
                    var charge = Math.Min(1000, each * request.Count);
                    var reserved = await ReserveAsync(entry, session, site, source, step, "image.generate", request.Prompt.Length, charge,
                        hold, day, route, RouteKey(settings, source), routeCt, ct).ConfigureAwait(false);
                    // A reservation failure ends the whole route with its own answer. A skip moves
                    // on to the next source and keeps the first stop reason.
                    if (reserved.Failure != null)
                    {
                        return reserved.Failure;
                    }

                    if (reserved.Skipped)
                    {
                        stopReason ??= reserved.StopReason;
                        continue;
                    }

                    var ran = Stopwatch.GetTimestamp();
                    var drew = await DrawAsync(source, request, each, routeCt, routeDeadline, ct, sourceTimeout, entry, session, reserved, hold).ConfigureAwait(false);
                    // Costs are summed across every source tried, including draws that produced
                    // nothing, and the total goes into the entry.
                    totalCost = SafeAdd(totalCost, drew.Cost);
                    if (drew.Pictures.Count == 0)
                    {
                        route.Add(RouteKey(settings, source), source.Name + ": " + (drew.Failure ?? "did not draw"));
                        continue;
                    }

                    // The dropped-for-size flag carries over between sources, so the final note
                    // can say the limits were the cause.
                    var finished = FinishPictures(drew.Pictures, ask, out var dropped);
                    droppedForSize |= dropped;
                    entry.Source = source.Name;
                    entry.Cost = Money.ToSpec(totalCost);
                    entry.Milliseconds = (int)Stopwatch.GetElapsedTime(ran).TotalMilliseconds;
                    var before = route.Before(RouteKey(settings, source));
                    // The fallback reads as the earlier sources in the route followed by this one,
                    // for example "A → B → C".
                    entry.Fallback = before.Count > 0 ? string.Join(" → ", before) + " → " + source.Name : null;
                    if (finished.Count == 0)
                    {
                        // Every picture that came back was rejected (no supported format, or too big to
                        // shrink within what the caller asked for): the caller gets no pictures.
                        entry.Note = droppedForSize ? "no picture fit the limits" : "no picture was a PNG, JPEG, WebP or GIF";
                        return FailedObject(entry, droppedForSize ? "limit" : "failed", entry.Note, route.All());
                    }

                    entry.Outcome = "ok";
                    entry.Note = JoinNotes(finished.Count + (finished.Count == 1 ? " picture" : " pictures"), finished.Any(p => p.Reduced) ? "made smaller" : null);
                    Log(entry);
                    var answers = new JsonArray();
                    foreach (var picture in finished)
                    {
                        // The bytes go to the caller's collection in the same order as the JSON
                        // entries. The JSON carries only mime, size and a lowercase hex SHA-256 to
                        // match them.
                        pictures.Add(picture.Bytes);
                        var shown = new JsonObject
                        {
                            ["mime"] = picture.Mime,
                            ["size"] = picture.Bytes.Length,
                            ["sha256"] = Convert.ToHexString(SHA256.HashData(picture.Bytes)).ToLowerInvariant(),
                        };
                        if (picture.Reduced)
                        {
                            shown["reduced"] = true;
                        }

                        answers.Add(shown);
                    }

                    return new JsonObject
                    {
                        ["ok"] = true,
                        ["output"] = new JsonObject { ["images"] = answers },
                        ["receipt"] = new JsonObject
                        {
                            ["cost"] = drew.Reported is { } reported ? Money.ToReceipt(reported) : "unknown",
                            ["provider"] = ProviderReceipt(source),
                            ["model"] = modelRef,
                        },
                    };
                }
                finally
                {
                    // The busy slot is released on every path out of the try, including returns
                    // and exceptions.
                    busy.Release();
                }
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Fall through to the normal no-source result.
        }

        // The route counts as timed out when its token fired without the caller's, or when no more
        // than the slack is left before the deadline.
        var timedOut = budget > TimeSpan.Zero && ((routeCt.IsCancellationRequested && !ct.IsCancellationRequested) || Remaining(routeDeadline) <= RouteDeadlineSlack);
        if (timedOut)
        {
            stopReason = "picture route timed out";
        }

        entry.Milliseconds = (int)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        entry.Cost = Money.ToSpec(totalCost);
        // Any stop reason gives a "limit" failure, with "timeout" added for a timeout. Otherwise
        // an empty plan and a plan whose sources drew nothing each get their own note.
        return stopReason != null
            ? FailedObject(entry, "limit", stopReason, route.All(), timedOut ? "timeout" : null)
            : FailedObject(entry, "failed", plan.Steps.Count == 0 ? "no source can do image.generate" : "no source drew a picture", route.All());
    }
}
