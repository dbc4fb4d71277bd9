/*
 * Drives WalletEngine through HandleAsync with wire messages from one fixed origin. Each test
 * first routes text.generate to FakeText sources by storing a skill chain, then grants the site
 * with a request carrying a manifest, then sends call messages with the session that came back.
 * Person records every prompt shown. The tests check the JSON answer, the newest activity entry,
 * the stored site record and how often each source was called. Each test gets its own temporary
 * home for settings and activity, deleted on Dispose.
 */
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;
using Xunit;

namespace Calrizo.Wallet.Tests;

// A page asks for a grant and calls text.generate through the engine, as the pipe hands them over.
public class EngineTests : IDisposable
{
    private const string Origin = "https://shop.example";
    /// <summary>
    /// xUnit builds a new instance for every test, so each test gets a fresh directory and no
    /// settings or activity carry over.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-engine-").FullName;
    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly Person _ui = new();
    /// <summary>
    /// The engine's last constructor argument returns this same list, so sources that Route adds
    /// after construction are in what it hands back.
    /// </summary>
    private readonly List<FakeText> _sources = [];
    private readonly WalletEngine _engine;

    public EngineTests()
    {
        _store = new SettingsStore(_home);
        _activity = new ActivityLog(_home);
        _engine = new WalletEngine(_store, _activity, _ui, () => [], () => _sources);
    }

    /// <summary>
    /// Recursive delete, because the store and the log write their files inside this directory.
    /// </summary>
    public void Dispose() => Directory.Delete(_home, true);

    [Fact]
    public async Task AGrantedSiteGetsTheAnswerWithAReceiptAndAnActivityEntry()
    {
        Route(new FakeText("local", false, "Local") { Answer = "Bonjour" });

        var session = await GrantAsync();
        var answer = await CallAsync(session);

        Assert.True(answer["ok"]!.GetValue<bool>(), answer.ToJsonString());
        Assert.Equal("Bonjour", answer["output"]!["text"]!.GetValue<string>());
        // An unpaid FakeText estimates and charges 0m, which the receipt shows with three decimals
        // and the currency.
        Assert.Equal("0.000 USD", answer["receipt"]!["cost"]!.GetValue<string>());
        // The provider is FakeText.ProviderKind, which is "local-model" for an unpaid source.
        Assert.Equal("local-model", answer["receipt"]!["provider"]!.GetValue<string>());
        // Only notice and consent were shown; an unpaid source raised no paid prompt.
        Assert.Equal(["notice", "consent"], _ui.Asked);
        var entry = _activity.Recent(1)[0];
        // Source holds the FakeText's Name ("Local"), not its Id ("local").
        Assert.Equal(("call", "ok", "Local", Origin), (entry.Kind, entry.Outcome, entry.Source, entry.Origin));
        Assert.Equal(SiteStatus.Allowed, _store.Read(s => s.Site(Origin)!.Status));
    }

    [Fact]
    public async Task TheSecondSourceTakesOverWhenTheFirstFails()
    {
        // A throws TextSourceException on its call; the order of the chain's Stops makes B the
        // next one tried.
        Route(new FakeText("a", false, "A") { Fails = true }, new FakeText("b", false, "B") { Answer = "from B" });

        var answer = await CallAsync(await GrantAsync());

        Assert.Equal("from B", answer["output"]!["text"]!.GetValue<string>());
        // The fallback path lists source names in the order they were tried.
        Assert.Equal("A → B", _activity.Recent(1)[0].Fallback);
    }

    [Fact]
    public async Task PastTheCallsOfTheDayTheCallIsRefusedWithItsReason()
    {
        Route(new FakeText("local", false, "Local") { Answer = "ok" });
        // With one call per site per day, the first call uses up the allowance and the second must
        // be refused.
        _store.Update(s => s.Limits.SiteCallsPerDay = 1);
        var session = await GrantAsync();

        Assert.True((await CallAsync(session))["ok"]!.GetValue<bool>());
        var refused = await CallAsync(session);

        Assert.Equal(("limit", "calls per day for this site"),
            (refused["error"]!.GetValue<string>(), refused["message"]!.GetValue<string>()));
        // The refused call never reached the source; its count is still the one from the first
        // call.
        Assert.Equal(1, _sources[0].Calls);
    }

    [Fact]
    public async Task ABlockedSiteHearsWhatAMissingWalletSaysAndNobodyIsAsked()
    {
        _store.Update(s => s.AddSite(new SiteRecord { Origin = Origin, Status = SiteStatus.Blocked }));

        // HandleAsync is called directly, because GrantAsync would assert that the answer is ok.
        var answer = await _engine.HandleAsync(Message("request", new JsonObject { ["manifest"] = Manifest() }), default);

        // The answer is identical to Wire.Fallback's for a request, so the page cannot tell a
        // blocked site from a missing wallet.
        Assert.Equal(Wire.Fallback("request").ToJsonString(), answer.ToJsonString());
        Assert.Empty(_ui.Asked);
        Assert.Equal("blocked", _activity.Recent(1)[0].Outcome);
    }

    [Fact]
    public async Task SayingNoToAPaidSourceRefusesTheCallWithoutAskingIt()
    {
        Route(new FakeText("paid", true, "Paid") { Answer = "costly" });
        // Refuse replaces Person's default answer to the paid prompt, which is Once.
        _ui.Paid = PaidAnswer.Refuse;

        var answer = await CallAsync(await GrantAsync());

        Assert.Equal(("refused", "paid fallback not allowed"),
            (answer["error"]!.GetValue<string>(), answer["message"]!.GetValue<string>()));
        Assert.Equal(0, _sources[0].Calls);
        Assert.Contains("paid", _ui.Asked);
    }

    /// <summary>
    /// Makes the sources visible to the engine and stores one text.generate chain that tries them
    /// in the order given.
    /// </summary>
    private void Route(params FakeText[] sources)
    {
        _sources.AddRange(sources);
        _store.Update(s => s.Chains.Add(new SkillChain
        {
            Skill = "text.generate",
            Stops = sources.Select(x => new ChainStop { SourceId = x.Id }).ToList(),
        }));
    }

    private static JsonObject Manifest() => new()
    {
        ["calrizo"] = "1",
        ["purpose"] = new JsonObject { ["summary"] = "Writes product texts" },
        ["skills"] = new JsonObject { ["text.generate"] = new JsonObject { ["required"] = true } },
    };

    private static WireMessage Message(string type, JsonObject payload) => new(1, type, Origin, payload, true);

    /// <summary>
    /// Person's consent approves, ticking the models the panel offers, and the returned session
    /// string is what later calls must carry.
    /// </summary>
    private async Task<string> GrantAsync()
    {
        var granted = await _engine.HandleAsync(Message("request", new JsonObject { ["manifest"] = Manifest() }), default);
        Assert.True(granted["ok"]!.GetValue<bool>(), granted.ToJsonString());
        return granted["session"]!.GetValue<string>();
    }

    /// <summary>
    /// Each call asks text.generate with a fixed prompt; FakeText echoes that prompt only when it
    /// has no Answer set.
    /// </summary>
    private Task<JsonNode> CallAsync(string session) => _engine.HandleAsync(Message("call", new JsonObject
    {
        ["session"] = session,
        ["skill"] = "text.generate",
        ["input"] = new JsonObject { ["prompt"] = "Say hello" },
    }), default);
}
