/*
 * Checks GuardService's verdicts by giving it a scripted judge and a settable clock, then reading
 * back the outcome, the tripped questions, the reason and the cost. The Guard helper builds a new
 * SettingsStore and a ledger file from the same temporary home on every call. Because of that, a
 * second GuardService sees what an earlier one spent, which is how the daily limit is tested
 * across a restart. The last two tests run the guard inside WalletEngine with a keyless judge, so
 * the guard cannot look and the engine's handling of that decides what happens.
 */
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;
using Xunit;

namespace Calrizo.Wallet.Tests;

// Job G1: the guard asks its judge, holds or passes, and keeps to its daily limit.
public sealed class GuardTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, removed recursively in Dispose, so
    /// settings and ledger files never carry over between tests.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-guard-").FullName;

    public void Dispose() => Directory.Delete(_home, true);

    /// <summary>
    /// Calls is incremented before answer() runs, so a judge whose function throws is still
    /// counted. With hasKey false, a test can check that the guard never asks at all.
    /// </summary>
    private sealed class Judge(Func<DecisionAnswer> answer, bool hasKey = true) : IDecisionClient
    {
        public int Calls;
        public bool HasKey => hasKey;

        public Task<DecisionAnswer> AskAsync(JsonObject state, IReadOnlyDictionary<string, string> statements, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(answer());
        }
    }

    /// <summary>
    /// Only GetUtcNow is overridden, so changing Now is enough to move the guard into another UTC
    /// day.
    /// </summary>
    private sealed class Clock(DateTimeOffset now) : TimeProvider
    {
        public DateTimeOffset Now = now;
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// Scores the three questions the guard asks. The cost defaults to 0.001, so tests that do not
    /// check the limit barely touch it.
    /// </summary>
    private static DecisionAnswer Says(double onPurpose, double harm, double redirect, decimal cost = 0.001m) =>
        new(new Dictionary<string, double> { ["on_purpose"] = onPurpose, ["harm"] = harm, ["redirect"] = redirect }, cost);

    private static readonly GuardRequest Request =
        new("https://quiz.example", "a trivia quiz", "What is the capital of France?", "search the web");

    // A new store and ledger over the same home each time, as after a restart.
    private GuardService Guard(IDecisionClient judge, TimeProvider time = null, Action<GuardSettings> set = null)
    {
        var store = new SettingsStore(_home);
        if (set != null) store.Update(s => set(s.Guard));
        return new GuardService(store, new GuardLedger(Path.Combine(_home, "guard-ledger.json")), judge, time);
    }

    [Theory]
    [InlineData(0.9, 0.1, 0.1, GuardOutcome.Pass, "")]
    [InlineData(0.9, 0.8, 0.1, GuardOutcome.Hold, "harm")]
    [InlineData(0.2, 0.0, 0.0, GuardOutcome.Hold, "on_purpose")]
    public async Task ARequestIsHeldWhenOneAnswerTrips(double onPurpose, double harm, double redirect, GuardOutcome outcome, string tripped)
    {
        // Each row scores one question out of line: a harm of 0.8 trips only harm, and an
        // on_purpose of 0.2 trips only on_purpose.
        var verdict = await Guard(new Judge(() => Says(onPurpose, harm, redirect))).CheckRequestAsync(Request, default);

        Assert.Equal(outcome, verdict.Outcome);
        // The tripped questions are joined with commas, so an empty string means nothing tripped.
        Assert.Equal(tripped, string.Join(",", verdict.Tripped.Select(f => f.Question)));
    }

    [Fact]
    public async Task TheDailyLimitHoldsAcrossARestartAndEndsAtUtcMidnight()
    {
        // The clock starts one hour before UTC midnight, so the two hours added later cross into
        // the next UTC day.
        var clock = new Clock(new DateTimeOffset(2026, 12, 14, 23, 0, 0, TimeSpan.Zero));
        var judge = new Judge(() => Says(0.9, 0, 0, 0.06m));
        // With a limit of 0.10 and 0.06 per call, the first call starts at 0, and the second
        // starts at 0.06 (still under) and ends at 0.12. The third finds 0.12 and is refused.
        var guard = Guard(judge, clock, g => g.DailyLimit = Money.ToSpec(0.10m));

        Assert.Equal(GuardOutcome.Pass, (await guard.CheckRequestAsync(Request, default)).Outcome);
        // Under the limit before the call, so it runs and takes the day past it.
        Assert.Equal(GuardOutcome.Pass, (await guard.CheckRequestAsync(Request, default)).Outcome);
        // This is a new GuardService over the same ledger file. It still sees 0.12 spent, so the
        // day's spend is read back from disk and not kept only in memory.
        var spent = await Guard(judge, clock).CheckRequestAsync(Request, default);
        Assert.Equal(GuardOutcome.Unavailable, spent.Outcome);
        Assert.Contains("a day is spent", spent.Why);
        // Two calls means the refused check never reached the judge.
        Assert.Equal(2, judge.Calls);

        // The first guard now sees a new UTC day, which starts from nothing spent, so it passes
        // again.
        clock.Now = clock.Now.AddHours(2);
        Assert.Equal(GuardOutcome.Pass, (await guard.CheckRequestAsync(Request, default)).Outcome);
    }

    [Fact]
    public async Task AnInputTooLongIsHeldWhileAnyOtherFailureLeavesTheGuardUnavailable()
    {
        // A DecisionException marked TooLong becomes a hold on the TooLong question. A plain one
        // gives Unavailable, with its message as Why and its cost kept.
        var tooLong = await Guard(new Judge(() => throw new DecisionException("too long") { TooLong = true })).CheckRequestAsync(Request, default);
        var failed = await Guard(new Judge(() => throw new DecisionException("no answer in time", 0.01m))).CheckRequestAsync(Request, default);
        var noKey = new Judge(() => Says(1, 0, 0), hasKey: false);
        // A judge without a key is never asked: Calls stays at 0 and the outcome is Unavailable.
        var keyless = await Guard(noKey).CheckRequestAsync(Request, default);

        Assert.Equal((GuardOutcome.Hold, GuardQuestions.TooLong), (tooLong.Outcome, tooLong.Tripped.Single().Question));
        Assert.Equal((GuardOutcome.Unavailable, "no answer in time", 0.01m), (failed.Outcome, failed.Why, failed.Cost));
        Assert.Equal((GuardOutcome.Unavailable, 0), (keyless.Outcome, noKey.Calls));
    }

    // A goal the guard could not check keeps the agent as the person said, but is checked again on the next request.
    [Fact]
    public async Task AnAgentGoalTheGuardCouldNotCheckIsAskedAgain()
    {
        var store = new SettingsStore(_home);
        store.Update(s => s.Sources.Add(new SourceSetting { Id = "agent:helper", Kind = "agent", Label = "Agent", AgentFlavor = "claude" }));
        var person = new Person { Guard = GuardAnswer.Allow };
        // The judge has no key, so the guard cannot check the agent goal on either request.
        var guard = new GuardService(store, new GuardLedger(null), new Judge(() => Says(1, 0, 0), hasKey: false));
        var engine = new WalletEngine(store, new ActivityLog(_home), person, () => [], () => [new FakeAgent()], guard: guard);
        var manifest = new JsonObject
        {
            ["calrizo"] = "1",
            ["purpose"] = new JsonObject { ["summary"] = "A trivia quiz", ["agentGoal"] = "Ask trivia questions" },
            ["skills"] = new JsonObject { ["text.generate"] = new JsonObject { ["models"] = new JsonObject { ["kind"] = "agent" } } },
        };
        // The manifest is deep-cloned for each message because a JsonNode can belong to only one
        // parent.
        for (var id = 1; id <= 2; id++)
            Assert.True((await engine.HandleAsync(new WireMessage(id, "request", "https://quiz.example", new JsonObject { ["manifest"] = manifest.DeepClone() }, true), default))["ok"]!.GetValue<bool>());

        var site = store.Read(s => s.Site("https://quiz.example")!);
        // AgentPurposeOk staying null means the goal is recorded as unchecked, not approved. The
        // agent source the person allowed is still routed for text.generate.
        Assert.Equal((null, "agent:helper"), (site.AgentPurposeOk, site.ModelsFor("text.generate")!.SourceIds.Single()));
        // Two guard questions, one per request, show that the unchecked goal was put to the person
        // again.
        Assert.Equal(2, person.Asked.Count(a => a == "guard"));
    }

    // The guard that cannot look (no key here) stops the agent or lets the request through, as the owner chose.
    [Theory]
    [InlineData(true, false)]
    [InlineData(false, true)]
    public async Task WhenTheGuardCannotLookTheOwnersChoiceDecides(bool stop, bool answered)
    {
        var store = new SettingsStore(_home);
        store.Update(s =>
        {
            // With true, the agent is stopped and the call fails without reaching it. With false,
            // the call goes through and the agent answers once.
            s.Guard.StopWhenUnavailable = stop;
            s.Chains.Add(new SkillChain { Skill = "text.generate", Stops = [new ChainStop { SourceId = "agent:claude" }] });
        });
        var agent = new FakeAgent("agent:claude");
        var guard = new GuardService(store, new GuardLedger(null), new Judge(() => Says(1, 0, 0), hasKey: false));
        var engine = new WalletEngine(store, new ActivityLog(_home), new Person(), () => [], () => [agent], guard: guard);
        const string site = "https://quiz.example";
        var manifest = new JsonObject
        {
            ["calrizo"] = "1",
            ["purpose"] = new JsonObject { ["summary"] = "A trivia quiz" },
            ["skills"] = new JsonObject { ["text.generate"] = new JsonObject { ["required"] = true } },
        };
        // The request is granted first so that the call has a session id to quote.
        var granted = await engine.HandleAsync(new WireMessage(1, "request", site, new JsonObject { ["manifest"] = manifest }, true), default);
        var answer = await engine.HandleAsync(new WireMessage(2, "call", site, new JsonObject
        {
            ["session"] = granted["session"]!.GetValue<string>(),
            ["skill"] = "text.generate",
            ["input"] = new JsonObject { ["prompt"] = "What is the capital of France?" },
        }, true), default);

        Assert.Equal(answered, answer["ok"]!.GetValue<bool>());
        Assert.Equal(answered ? 1 : 0, agent.Calls);
    }
}
