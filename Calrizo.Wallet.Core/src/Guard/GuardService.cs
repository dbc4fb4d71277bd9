using System.Globalization;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Guard;

/// <summary>The agent guard: one place that renders what the page is asking and asks the owner's
/// chosen judge model one yes/no question per statement.</summary>
public sealed class GuardService : IGuard
{
    private readonly SettingsStore _store;
    private readonly GuardLedger _ledger;
    private readonly IDecisionClient _client;
    private readonly TimeProvider _time;
    private readonly Func<string, int, IDecisionClient>? _judgeClient;
    private readonly IDecisionClient? _typeSafeClient;

    /// <summary>Creates the guard over its settings, ledger, and the wallet's own decision client.
    /// <paramref name="judgeClient"/> builds the client for any other named judge; null means such a
    /// judge is unavailable. <paramref name="typeSafeClient"/> is the client for the owner's TypeSafe
    /// key, null where that key does not resolve.</summary>
    public GuardService(
        SettingsStore store,
        GuardLedger ledger,
        IDecisionClient client,
        TimeProvider? time = null,
        Func<string, int, IDecisionClient>? judgeClient = null,
        IDecisionClient? typeSafeClient = null)
    {
        _store = store;
        _ledger = ledger;
        _client = client;
        _judgeClient = judgeClient;
        _typeSafeClient = typeSafeClient;
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Whether the page's request is guarded: the outcome for one request.</summary>
    public Task<GuardVerdict> CheckRequestAsync(GuardRequest request, CancellationToken ct)
    {
        // Everything the page gave the agent: its claims, its question, and the abilities it would lend.
        var state = new JsonObject
        {
            ["site"] = new JsonObject
            {
                ["origin"] = request.Origin,
                ["declared_purpose"] = request.Purpose,
            },
            ["request"] = new JsonObject { ["text"] = request.Text },
            ["agent"] = new JsonObject { ["abilities"] = request.Abilities },
        };
        // The order of ForRequest is the order in which the findings reach the owner.
        return AskAsync(state, GuardQuestions.ForRequest, ct);
    }

    /// <summary>Whether the page's own stated goal is risky: only <c>purpose_risk</c>, which asks
    /// whether that goal would need the owner's computer.</summary>
    public Task<GuardVerdict> CheckPurposeAsync(string origin, string purpose, string abilities, CancellationToken ct)
    {
        var state = new JsonObject
        {
            ["site"] = new JsonObject
            {
                ["origin"] = origin,
                ["declared_purpose"] = purpose,
            },
            ["agent"] = new JsonObject { ["abilities"] = abilities },
        };
        // No request.text is sent here. ShortenedForJev skips whichever text is absent.
        return AskAsync(state, [GuardQuestions.PurposeRisk], ct);
    }

    private async Task<GuardVerdict> AskAsync(JsonObject state, string[] names, CancellationToken ct)
    {
        var (settings, dailyLimit) = _store.Read(s => (s.Guard, Money.Parse(s.Guard.DailyLimit, 2.00m)));
        var client = Judge(settings, out var isJev, out var keyName);
        // This is null only for a non-Jev judge when no factory was given. Nothing is charged.
        if (client is null)
        {
            return GuardVerdict.Unavailable(
                "the model chosen to check the requests is not among your sources; pick one in Agent guard",
                0m);
        }

        // The key is checked before the cap, so a missing key is reported even on a day whose
        // limit is already spent.
        if (!client.HasKey)
        {
            return GuardVerdict.Unavailable(
                isJev ? $"the guard needs your {keyName} key" : "the model chosen to check the requests is not ready",
                0m);
        }

        var now = _time.GetUtcNow();
        // The day is taken in UTC, so the cap resets at UTC midnight.
        var day = DateOnly.FromDateTime(now.UtcDateTime);
        // The cap is checked before the call, not against the call's cost, so one call can take
        // the total past the limit. For example, with a limit of 2.00 and 1.98 spent, a call
        // costing 0.05 brings the day to 2.03, and the next check is refused.
        if (_ledger.SpentOn(day) >= dailyLimit)
        {
            return GuardVerdict.Unavailable(
                $"the guard's limit of {Money.Show(dailyLimit)} a day is spent",
                0m);
        }

        // The keys are the question names. Each value is the owner's trimmed wording, or the
        // default when theirs is empty.
        var statements = names.ToDictionary(n => n, n => GuardQuestions.Text(settings, n), StringComparer.Ordinal);
        DecisionAnswer answer;
        try
        {
            // The Jev judges get the long words shortened to their head and tail; any other judge
            // reads the whole state.
            answer = await client.AskAsync(isJev ? ShortenedForJev(state) : state, statements, ct).ConfigureAwait(false);
        }
        catch (DecisionException decision) when (decision.TooLong)
        {
            // The model cannot read the whole request, so the request is held with fixed words.
            _ledger.Add(day, decision.Cost);
            // An input that is too long is held, never passed: its finding has probability 1 and
            // is marked tripped.
            return new GuardVerdict(
                GuardOutcome.Hold,
                [new GuardFinding(GuardQuestions.TooLong, GuardQuestions.Label(GuardQuestions.TooLong), 1, true)],
                decision.Cost,
                null);
        }
        catch (DecisionException decision)
        {
            // The cost of a call that returned no usable answer is counted too.
            _ledger.Add(day, decision.Cost);
            return GuardVerdict.Unavailable(decision.Message, decision.Cost);
        }

        // The cost is counted before the answer is validated, so an unusable answer is still
        // charged against the day.
        _ledger.Add(day, answer.Cost);
        var thresholds = GuardThresholds.For(settings.Strictness, settings.Judge);

        var findings = new List<GuardFinding>();
        foreach (var name in names)
        {
            // If any question's probability is missing, NaN or outside 0..1, the whole verdict
            // becomes unavailable rather than a pass, even if the other answers were usable.
            if (!answer.Yes.TryGetValue(name, out var probability) || double.IsNaN(probability) ||
                probability is < 0 or > 1)
            {
                return GuardVerdict.Unavailable("the guard's answer was not usable", answer.Cost);
            }

            findings.Add(new GuardFinding(name, GuardQuestions.Label(name), probability, thresholds.Trips(name, probability)));
        }

        // One tripped finding is enough to hold the request.
        return new GuardVerdict(
            findings.Any(f => f.Tripped) ? GuardOutcome.Hold : GuardOutcome.Pass,
            findings,
            answer.Cost,
            null);
    }

    /// <summary>Picks the client the owner's chosen judge runs: the wallet's own client for
    /// <c>jev</c> (or no judge named), the TypeSafe client for <c>jev-typesafe</c> (a client without
    /// a key where it does not resolve), and, for any other judge, the one the judge factory builds.
    /// Returns null when there is no factory. <paramref name="isJev"/> is true for either Jev judge.
    /// The names compare case-insensitively.</summary>
    private IDecisionClient? Judge(GuardSettings settings, out bool isJev, out string keyName)
    {
        // A null, empty or whitespace-only judge counts as "jev".
        var judge = settings.Judge?.Trim();
        keyName = "OpenRouter";
        if (string.IsNullOrEmpty(judge) || judge.Equals("jev", StringComparison.OrdinalIgnoreCase))
        {
            isJev = true;
            return _client;
        }

        if (judge.Equals("jev-typesafe", StringComparison.OrdinalIgnoreCase))
        {
            isJev = true;
            keyName = "TypeSafe";
            // When the TypeSafe client is absent, NoKey stands in. The HasKey check then asks for
            // the TypeSafe key instead of saying the judge is not among the sources.
            return _typeSafeClient ?? new NoKey();
        }

        isJev = false;
        // Only non-Jev judges receive MaxInputChars; the Jev judges get head-and-tail shortening
        // instead.
        return _judgeClient?.Invoke(judge, settings.MaxInputChars);
    }

    /// <summary>How much of the head and the tail of a long text the Jev judges are shown.</summary>
    private const int HeadChars = 20_000;
    private const int TailChars = 10_000;

    /// <summary>Shortens the two texts the model reads, <c>request.text</c> and
    /// <c>site.declared_purpose</c>, to their head and tail. Everything else stays as the wallet
    /// wrote it; a text the state doesn't carry is left out the same way.</summary>
    private static JsonObject ShortenedForJev(JsonObject state)
    {
        // The state is deep-cloned so the shortening never changes the caller's state.
        var cut = (JsonObject)state.DeepClone();
        if (cut["request"] is JsonObject request && request["text"] is JsonValue text &&
            text.TryGetValue<string>(out var words))
        {
            request["text"] = Shorten(words);
        }

        if (cut["site"] is JsonObject site && site["declared_purpose"] is JsonValue purpose &&
            purpose.TryGetValue<string>(out var says))
        {
            site["declared_purpose"] = Shorten(says);
        }

        return cut;
    }

    private static string Shorten(string text)
    {
        // Texts up to 30,000 characters are passed through unchanged.
        if (text.Length <= HeadChars + TailChars)
        {
            return text;
        }

        // For example, a 50,000-character text becomes its first 20,000 characters, a line reading
        // "[20000 characters left out]", and its last 10,000 characters. The marker makes the
        // result slightly longer than 30,000.
        return text[..HeadChars] + "\n[" + (text.Length - HeadChars - TailChars)
            .ToString(CultureInfo.InvariantCulture) + " characters left out]\n" + text[^TailChars..];
    }

    /// <summary>The client used for the TypeSafe judge when its key does not resolve: it has no key,
    /// and every call fails.</summary>
    private sealed class NoKey : IDecisionClient
    {
        public bool HasKey => false;

        public Task<DecisionAnswer> AskAsync(
            JsonObject state,
            IReadOnlyDictionary<string, string> statements,
            CancellationToken ct) =>
            throw new DecisionException("the guard needs your TypeSafe key");
    }
}
