/*
 * Drives the wallet end to end from an agent's side. Each test builds a fresh home with its own
 * settings, activity log, secret store and sources, and puts a RegistryPlatformService and
 * WalletEngine behind an AgentPipeServer on a socket in that home. The test then talks to that
 * server through a StdioMcpServer that reads from an Agent. Agent turns JsonObject requests into
 * lines, and its Answers writer matches each reply to the waiting call by JSON-RPC id. Visitor
 * answers every consent, endpoint, key and deletion dialog from fields the test sets beforehand,
 * and records what it was asked for the assertions.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Calrizo.Stubs;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Desktop;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Mcp;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Xunit;

namespace Calrizo.Wallet.Tests;

// An agent manages the wallet as it would for real: JSON-RPC lines into calrizo-mcp's server, which
// speaks to the agent pipe of this test's own home; the visitor's answers are played by the test, and
// every tool goes through the registry service and the engine to the settings.
public class RegistryTests : IDisposable
{
    /// <summary>
    /// One ModelServer is started for the whole class and shared by every test instance; only the
    /// test that reads Stub.Address points a source at it.
    /// </summary>
    private static readonly ModelServer Stub = new ModelServer().Start();
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own temporary home and mcp.sock,
    /// and Dispose deletes that home.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-registry-").FullName;
    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly SecretStore _secrets;
    private readonly Visitor _visitor = new();
    private readonly SourceSet _sources;
    private readonly RegistryPlatformService _registry;
    private readonly AgentPipeServer _server;
    /// <summary>
    /// Every bridge made by Bridge() is kept here so that Dispose can end its input.
    /// </summary>
    private readonly List<Agent> _agents = [];

    public RegistryTests()
    {
        _store = new SettingsStore(_home);
        _activity = new ActivityLog(_home);
        // Seals secrets.dat with a MemoryKey held only by this test, and passes null in the slot
        // that SecretStoreTests fills with a keyring key.
        _secrets = new SecretStore(Path.Combine(_home, "secrets.dat"), new LinuxSecretProtector(null, new MemoryKey()));
        // Seeds one allowed site with text.generate, so the site tools have a known origin and
        // status reports exactly one allowed site.
        _store.Update(s => s.Sites.Add(new SiteRecord { Origin = "https://shop.example", Status = SiteStatus.Allowed, Skills = ["text.generate"] }));
        _sources = new SourceSet(_store, _secrets, new HttpClient());
        // The same service instance goes to the Visitor so its key window saves through the
        // registry. The resolver answers only models.example, with one private address, and
        // returns no addresses for every other host, so endpoint checks never depend on real DNS.
        var registry = _registry = _visitor.Registry = new RegistryPlatformService(_store, _secrets, _activity, _sources.Scanner,
            () => _sources.Text, () => _sources.All, _sources.CreateTextSource, _sources.CreateSpeechSource,
            (host, _) => Task.FromResult(host == "models.example" ? new[] { IPAddress.Parse("192.168.1.20") } : []));
        // The engine shares the store and the log, and reads the source lists through delegates,
        // so sources added after this line are seen without rebuilding it.
        var engine = new WalletEngine(_store, _activity, null, () => _sources.All, () => _sources.Text);
        // The Visitor fills the three UI roles (consent, endpoint confirmation, secret deletion)
        // and Peer supplies process details. This socket path must match the one that Bridge()
        // gives to each StdioMcpServer.
        _server = new AgentPipeServer(registry, _store, _activity, engine, new Peer(), _visitor, _visitor, _visitor, Path.Combine(_home, "mcp.sock"));
        _server.Start();
    }

    /// <summary>
    /// The delete loop below tries up to ten times, 100 ms apart; the tenth IOException is not
    /// caught and fails the test.
    /// </summary>
    public void Dispose()
    {
        // Completing each agent's channel makes its ReadLineAsync return null, which ends that
        // StdioMcpServer's input before the pipe server and the sources are stopped.
        foreach (var agent in _agents) agent.End();
        _server.Dispose();
        _sources.Dispose();
        // The pipe's accept loop may still be making its next socket here as it stops.
        for (var tries = 1; ; tries++)
            try { Directory.Delete(_home, true); return; }
            catch (IOException) when (tries < 10) { Thread.Sleep(100); }
    }

    [Fact]
    public async Task AnAllowedAgentAddsChangesOrdersSwitchesAndRemovesSources()
    {
        // A single consent covers the whole bridge, so all the calls below lead to just one
        // question, as the last assertion checks.
        _visitor.Answer = AgentConsentDecision.Allow;
        // CallAsync returns the tool's structuredContent, so each result is read by its ok,
        // source_id or error fields.
        var call = Bridge().CallAsync;

        var studio = await call("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" });
        // The label carries U+202E, a right-to-left override character, and the saved label must
        // come back without it.
        var ollama = await call("add_source", new() { ["kind"] = "ollama", ["model"] = "llama3.2", ["label"] = "Llama\u202E at home" });
        Assert.True((bool)studio["ok"], studio.ToJsonString());
        string a = (string)studio["source_id"], b = (string)ollama["source_id"];
        Assert.Equal("lmstudio:qwen3-8b@http://127.0.0.1:1234", a);
        // Adding the same kind and model a second time fails, because it would produce the same
        // id.
        Assert.False((bool)(await call("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" }))["ok"]);

        // Languages are saved by their base subtag: de-DE becomes de and en stays en, as asserted
        // below.
        Assert.True((bool)(await call("update_source", new() { ["source_id"] = a, ["languages"] = new JsonArray("de-DE", "en") }))["ok"]);
        Assert.True((bool)(await call("set_order", new() { ["skill"] = "text.generate", ["source_ids"] = new JsonArray(b, a) }))["ok"]);
        // An order that names an unknown source id is refused, and the chain keeps b then a.
        Assert.False((bool)(await call("set_order", new() { ["skill"] = "text.generate", ["source_ids"] = new JsonArray("nowhere") }))["ok"]);
        // Once a is disabled, an order naming it is refused, and an enable_source call with no
        // enabled argument is refused too.
        Assert.True((bool)(await call("enable_source", new() { ["source_id"] = a, ["enabled"] = false }))["ok"]);
        Assert.False((bool)(await call("set_order", new() { ["skill"] = "text.generate", ["source_ids"] = new JsonArray(a) }))["ok"]);
        Assert.False((bool)(await call("enable_source", new() { ["source_id"] = a }))["ok"]);

        var settings = _store.Snapshot();
        Assert.Equal(["de", "en"], settings.Source(a).Languages);
        Assert.False(settings.Source(a).Enabled);
        // Sources that an agent adds at a standard loopback port are saved as confirmed and are
        // marked as added by an agent.
        Assert.True(settings.Source(a).EndpointConfirmed && settings.Source(a).AddedByAgent);
        Assert.Equal("Llama at home", settings.Source(b).Label);
        Assert.Equal([b, a], settings.Chains.Single(c => c.Skill == "text.generate").Stops.Select(s => s.SourceId));

        // Removing a also drops its stop from the text.generate chain, which leaves only b.
        Assert.True((bool)(await call("remove_source", new() { ["source_id"] = a }))["ok"]);
        settings = _store.Snapshot();
        Assert.Null(settings.Source(a));
        Assert.Equal([b], settings.Chains.Single(c => c.Skill == "text.generate").Stops.Select(s => s.SourceId));
        // The activity actor is the agent's clientInfo name followed by " (agent)".
        Assert.Contains(_activity.Recent(20), e => e.Actor == "Test agent (agent)" && e.Outcome == "removed");
        Assert.Equal(1, _visitor.Asked);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnotherComputerIsSavedOnlyOnceTheVisitorConfirmsIt(bool confirmed)
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        // ConfirmEndpoint is the answer the endpoint dialog gives, and add_source waits for it.
        _visitor.ConfirmEndpoint = confirmed;
        var call = Bridge().CallAsync;

        var added = await call("add_source", new() { ["kind"] = "openai-compatible", ["model"] = "m", ["endpoint"] = "http://models.example:8080/v1" });

        var asked = Assert.Single(_visitor.Endpoints);
        Assert.Equal("Test agent", asked.AgentName);
        Assert.False(asked.IsLoopback);
        Assert.Equal(["192.168.1.20"], asked.ResolvedAddresses);
        // The call succeeds only when the visitor confirms; a refusal leaves no source with model
        // m.
        Assert.Equal(confirmed, (bool)added["ok"]);
        var saved = _store.Snapshot().Sources.SingleOrDefault(s => s.Model == "m");
        Assert.Equal(confirmed, saved is { EndpointConfirmed: true, ConfirmedAddressClass: "private" });
        if (confirmed) Assert.True(EndpointPolicy.IsAllowedAtUse(IPAddress.Parse("192.168.1.30"), saved.ConfirmedAddressClass, saved.ConfirmedAddresses));
        if (confirmed) Assert.False(EndpointPolicy.IsAllowedAtUse(IPAddress.Loopback, saved.ConfirmedAddressClass, saved.ConfirmedAddresses));
    }

    [Fact]
    public async Task TheVisitorsNewAddressForAnAgentsSourceBecomesTheirsAndKeepsItsPlaceInTheRoute()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        var call = Bridge().CallAsync;
        var id = (string)(await call("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" }))["source_id"];
        // The visitor sets a route for en-GB, and ListChains later shows it under en, so the
        // region is dropped.
        Assert.True(_registry.SetOrder("text.generate", "en-GB", [id], RegistryPlatformService.Visitor).Ok);

        // The visitor moves the source to a private LAN address; no endpoint dialog is raised, as
        // the empty Endpoints list shows.
        var moved = _registry.UpdateSource(id, new(Endpoint: "http://192.168.1.9:1234/v1"), RegistryPlatformService.Visitor);

        Assert.True(moved.Ok, moved.Message);
        var source = _store.Snapshot().Source(moved.Id);
        // After the visitor's edit the source is no longer marked as added by an agent, counts as
        // confirmed, and has no address class recorded.
        Assert.Equal((false, true, null), (source.AddedByAgent, source.EndpointConfirmed, source.ConfirmedAddressClass));
        // The update returns the id to use from now on; the en chain's single stop holds moved.Id,
        // so the source keeps its place in the route.
        Assert.Equal([moved.Id], _registry.ListChains("text.generate").Single(c => c.Language == "en").OrderedSourceIds);
        Assert.Empty(_visitor.Endpoints);
    }

    [Fact]
    public async Task AModelAnAgentAddsWhileTheWalletRunsTakesItsStopOnTheRoute()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        // No set_order call is made; adding the source alone puts it on the single text.generate
        // chain.
        var id = (string)(await Bridge().CallAsync("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" }))["source_id"];

        Assert.Equal([id], _registry.ListChains("text.generate").Single().OrderedSourceIds);
    }

    [Fact]
    public void AnAgentProgramStandsOnNoRouteAfterTheStart()
    {
        // Writes an agent-kind source directly into the settings, as if it had been saved in an
        // earlier run.
        _store.Update(s => s.Sources.Add(new SourceSetting { Id = "claude", Kind = "agent", Label = "Claude", Skills = ["text.generate"], AgentFlavor = "claude", AgentCommand = "claude" }));

        // A second SourceSet over the same store acts as a start; it is disposed at the end of the
        // test, separately from _sources.
        using var restarted = new SourceSet(_store, _secrets, new HttpClient());

        Assert.Empty(_registry.ListChains("text.generate").Single().OrderedSourceIds);
    }

    [Theory]
    [InlineData(AgentConsentDecision.Block, 1)]
    [InlineData(AgentConsentDecision.NotNow, 2)]
    public async Task ARefusedAgentIsToldWhyAndOnlyABlockIsRemembered(AgentConsentDecision decision, int asked)
    {
        _visitor.Answer = decision;
        // The first bridge calls twice; the second call gets the same error without asking again,
        // so the refusal holds for that bridge.
        var first = Bridge();
        var refused = await first.CallAsync("status", new());
        var again = await first.CallAsync("status", new());
        // A new bridge is asked again after NotNow (Asked becomes 2), but not after a Block, which
        // is remembered as an agent record with status blocked.
        var second = await Bridge().CallAsync("status", new());

        Assert.StartsWith("The wallet refused this bridge: The visitor " + (decision == AgentConsentDecision.Block ? "blocked" : "answered not now"), (string)refused["error"]);
        Assert.Equal((string)refused["error"], (string)again["error"]);
        Assert.Contains(decision == AgentConsentDecision.Block ? "remove the block" : "not now", (string)second["error"]);
        Assert.Equal(asked, _visitor.Asked);
        Assert.Equal(decision == AgentConsentDecision.Block ? "blocked" : null, _store.Snapshot().Agents.SingleOrDefault()?.Status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnAgentSuppliedKeyAndSiteToolsNeedFullAccess(bool full)
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        // FullAccess is returned together with the consent answer and decides which of the calls
        // below may act.
        _visitor.FullAccess = full;
        var call = Bridge().CallAsync;
        var id = (string)(await call("add_source", new() { ["kind"] = "openrouter", ["model"] = "openai/gpt-4o-mini" }))["source_id"];

        var key = await call("set_api_key", new() { ["source_id"] = id, ["key"] = "sk-or-v1-test" });
        // The origin is unknown: with full access the error says there is no site; without it, the
        // full access refusal comes first.
        var unknown = await call("set_limits", new() { ["origin"] = "https://nowhere.example", ["budget"] = "0.50" });
        // per_day 0.75 is saved with its currency as 0.75 USD, and calls_per_day is saved as 12.
        var limits = await call("set_limits", new() { ["origin"] = "https://shop.example", ["per_day"] = "0.75", ["calls_per_day"] = 12 });
        var paused = await call("set_site_access", new() { ["origin"] = "https://shop.example", ["action"] = "pause" });
        // allow after pause returns ok false in both cases, and the site stays paused when full
        // access was given.
        var allowed = await call("set_site_access", new() { ["origin"] = "https://shop.example", ["action"] = "allow" });
        var sites = await call("list_sites", new());

        Assert.Equal(full, (bool)key["ok"]);
        Assert.Equal(full ? "sk-or-v1-test" : null, _secrets.Get("openrouter"));
        // The key is never echoed back in the agent's result.
        Assert.DoesNotContain("sk-or-v1-test", key.ToJsonString());
        Assert.Contains(full ? "no site" : "Full access", (string)unknown["error"]);
        Assert.Equal((full, full, false), ((bool)limits["ok"], (bool)paused["ok"], (bool)allowed["ok"]));
        // Without full access list_sites gives no sites, so the null-conditional chain yields
        // null.
        Assert.Equal(full ? "paused" : null, (string)sites["sites"]?[0]?["status"]);
        var site = _store.Snapshot().Site("https://shop.example");
        Assert.Equal(full ? (true, "0.75 USD", 12) : (false, null, null), (site.Paused, site.PerDay, site.CallsPerDay));
    }

    [Fact]
    public async Task TheVisitorTypesTheKeyAnAgentAsksForAndDecidesWhetherItGoesWithItsSource()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        _visitor.FullAccess = true;
        var call = Bridge().CallAsync;
        var id = (string)(await call("add_source", new() { ["kind"] = "openrouter", ["model"] = "stub/chat" }))["source_id"];

        // The Visitor types sk-or-v1-typed and saves it through the registry, because
        // HoldKeyWindow is false.
        var entered = await call("request_api_key_entry", new() { ["source_id"] = id });
        Assert.True((bool)entered["ok"], entered.ToJsonString());
        Assert.Equal("sk-or-v1-typed", _secrets.Get("openrouter"));
        Assert.DoesNotContain("sk-or-v1-typed", entered.ToJsonString());

        // The visitor declines deleting the key, so removing the source keeps the secret stored
        // under openrouter while the source itself disappears.
        _visitor.DeleteKey = false;
        Assert.True((bool)(await call("remove_source", new() { ["source_id"] = id }))["ok"]);
        Assert.Equal(id, Assert.Single(_visitor.Deletions).SourceId);
        Assert.Equal("sk-or-v1-typed", _secrets.Get("openrouter"));
        Assert.Null(_store.Snapshot().Source(id));
    }

    [Fact]
    public async Task AnAgentReadsTheWalletFindsTheStandInAndTestsASourceThroughIt()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        var endpoint = Stub.Address + "v1";
        // The visitor adds this source directly, so no endpoint dialog is raised; the endpoint is
        // the shared ModelServer's address followed by v1.
        var id = _registry.AddSource(new SourceDraft("openai-compatible", "stub/chat", endpoint, Label: "Stand-in"), RegistryPlatformService.Visitor).Id;
        var call = Bridge().CallAsync;

        var runtimes = await call("list_runtimes", new());
        var tested = await call("test_source", new() { ["source_id"] = id });
        var status = await call("status", new());
        var help = await call("help", new() { ["topic"] = "mcp" });
        var activity = await call("activity", new() { ["limit"] = 5 });

        var runtime = runtimes["runtimes"].AsArray().Single(r => (string)r["endpoint"] == endpoint);
        Assert.True((bool)runtime["running"]);
        Assert.Contains("stub/chat", runtime["models"].AsArray().Select(m => (string)m["id"]));
        // test_source sends a fixed prompt, and the ModelServer replies with echo: followed by
        // that prompt.
        Assert.Equal("echo: Reply with one short friendly sentence.", (string)tested["answer"]);
        Assert.Contains(status["sources"].AsArray(), s => (string)s["id"] == id && (bool)s["enabled"]);
        // Only the site seeded in the constructor is counted.
        Assert.Equal(1, (int)status["sites"]["allowed"]);
        Assert.Equal(Calrizo.Wallet.Help.HelpCatalog.Get("mcp"), (string)help["message"]);
        // The consent is logged as a change named Allowed followed by the agent's name.
        Assert.Contains(activity["entries"].AsArray(), e => (string)e["change"] == "Allowed Test agent");
        // The wallet read the bridge's process from the socket itself.
        if (OperatingSystem.IsLinux()) Assert.Equal((Environment.ProcessPath, (uint?)Environment.ProcessId), (_visitor.Seen.BridgePath, _visitor.Seen.ProcessId));
    }

    [Fact]
    public async Task ACancelledCallClosesTheWindowItOpenedAndTheNextCallConnectsAgain()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        var agent = Bridge();
        var id = (string)(await agent.CallAsync("add_source", new() { ["kind"] = "openrouter", ["model"] = "stub/chat" }))["source_id"];
        // From here on, the key window waits until its cancellation token fires.
        _visitor.HoldKeyWindow = true;

        // The fixed id 100 lets the cancel notice name this request; CallAsync has only reached id
        // 1 at this point, so the ids cannot clash.
        var pending = agent.AskAsync(100, "tools/call", new() { ["name"] = "request_api_key_entry", ["arguments"] = new JsonObject { ["source_id"] = id } });
        // Cancelling only after the window is open makes sure that the cancel has a window to
        // close.
        await _visitor.KeyWindowOpen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        agent.Send(new() { ["jsonrpc"] = "2.0", ["method"] = "notifications/cancelled", ["params"] = new JsonObject { ["requestId"] = 100 } });

        // The pending call is answered with error code -32800, the error this cancelled call
        // receives.
        Assert.Equal(-32800, (int)(await pending)["error"]["code"]);
        // The window's finally block ran, so the cancellation reached the Visitor's token.
        await _visitor.KeyWindowClosed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The same bridge answers a later call, nothing was saved, and no new consent question was
        // asked.
        Assert.True((bool)(await agent.CallAsync("status", new()))["ok"]);
        Assert.Null(_secrets.Get("openrouter"));
        Assert.Equal(1, _visitor.Asked);
    }

    [Theory]
    [InlineData("http://127.0.0.1:1234/v1", true, false, true)]
    [InlineData("http://localhost:8081", true, true, true)]
    [InlineData("https://10.0.0.5/v1", true, true, false)]
    [InlineData("ftp://127.0.0.1/v1", false, false, false)]
    [InlineData("http://user:pw@127.0.0.1:1234", false, false, false)]
    [InlineData("http://0.0.0.0:1234", false, false, false)]
    public void AnAgentsAddressNeedsTheVisitorUnlessItIsAStandardLocalPort(string endpoint, bool allowed, bool confirm, bool loopback)
    {
        var assessment = EndpointPolicy.Check(endpoint, true);
        Assert.Equal((allowed, confirm, loopback), (assessment.Allowed, assessment.NeedsConfirmation, assessment.IsLoopback));
        // With false as the second argument, confirmation is never required for any of these
        // addresses.
        Assert.False(EndpointPolicy.Check(endpoint, false).NeedsConfirmation);
    }

    // ---- The agent's side, played by the test ------------------------------------------

    /// <summary>A new calrizo-mcp server for this home's agent pipe, initialized as an agent would.</summary>
    private Agent Bridge()
    {
        // Each bridge gets its own StdioMcpServer, and its RunAsync task is not awaited.
        var agent = new Agent();
        _agents.Add(agent);
        // The socket path must match the one AgentPipeServer listens on.
        var options = new McpConnectionOptions(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10),
            Path.Combine(_home, "mcp.sock"));
        _ = new StdioMcpServer(agent, agent.Output, options).RunAsync();
        // initialize uses id 0, and nothing waits for its reply; tool calls take ids from 1
        // upward.
        agent.Send(new() { ["jsonrpc"] = "2.0", ["id"] = 0, ["method"] = "initialize", ["params"] = new JsonObject { ["clientInfo"] = new JsonObject { ["name"] = "Test agent" } } });
        return agent;
    }

    /// <summary>calrizo-mcp's stdin and stdout: lines go in, answers come back by their id.</summary>
    private sealed class Agent : TextReader
    {
        /// <summary>
        /// The channel is unbounded, so Send never blocks; after End, TryWrite returns false and
        /// the message is dropped.
        /// </summary>
        private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();
        /// <summary>
        /// Answers are keyed by the id as JSON text, so numeric id 5 is "5" both from id.ToString()
        /// and from the reply's ToJsonString().
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonObject>> _answers = new();
        /// <summary>
        /// Incremented with Interlocked, so concurrent calls get distinct ids.
        /// </summary>
        private int _next;

        public Agent() => Output = new Answers(this);

        public TextWriter Output { get; }

        /// <summary>
        /// A completed channel returns null, which tells the reader that input has ended.
        /// </summary>
        public override async Task<string> ReadLineAsync()
        {
            try { return await _lines.Reader.ReadAsync(); }
            catch (ChannelClosedException) { return null; }
        }

        public void Send(JsonObject message) => _lines.Writer.TryWrite(message.ToJsonString());

        public void End() => _lines.Writer.TryComplete();

        public Task<JsonObject> AskAsync(int id, string method, JsonObject parameters)
        {
            // Both this line and the reply writer go through GetOrAdd, so a reply that arrives
            // first is not lost. A missing reply fails after 20 seconds with a TimeoutException.
            var answer = Answer(id.ToString()).Task;
            Send(new() { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method, ["params"] = parameters });
            return answer.WaitAsync(TimeSpan.FromSeconds(20));
        }

        /// <summary>A tool's result as the wallet gave it (structuredContent).</summary>
        public async Task<JsonObject> CallAsync(string tool, JsonObject arguments)
        {
            var answer = await AskAsync(Interlocked.Increment(ref _next), "tools/call", new() { ["name"] = tool, ["arguments"] = arguments });
            // A reply without a result throws a NullReferenceException here; refusals in these
            // tests come back inside structuredContent as ok and error.
            return answer["result"]!["structuredContent"]!.AsObject();
        }

        /// <summary>
        /// Continuations run asynchronously, so setting a result from the writer does not run the
        /// test's code inline on the server's write.
        /// </summary>
        private TaskCompletionSource<JsonObject> Answer(string id) =>
            _answers.GetOrAdd(id, _ => new(TaskCreationOptions.RunContinuationsAsynchronously));

        private sealed class Answers(Agent agent) : TextWriter
        {
            public override Encoding Encoding => Encoding.UTF8;

            /// <summary>
            /// Each reply is parsed and routed by its id; a message without an id goes under
            /// "null", where no caller waits.
            /// </summary>
            public override Task WriteLineAsync(string value)
            {
                var answer = JsonNode.Parse(value)!.AsObject();
                agent.Answer(answer["id"]?.ToJsonString() ?? "null").TrySetResult(answer);
                return Task.CompletedTask;
            }
        }
    }

    private sealed class Visitor : IAgentConsentUi, IEndpointConfirmationUi, ISecretDeletionUi
    {
        /// <summary>
        /// Public fields that each test sets before it calls; Asked is incremented with
        /// Interlocked.
        /// </summary>
        public AgentConsentDecision Answer;
        public bool FullAccess, ConfirmEndpoint, DeleteKey, HoldKeyWindow;
        public int Asked;
        public AgentIdentity Seen;
        public RegistryPlatformService Registry;
        public readonly List<EndpointConfirmationRequest> Endpoints = [];
        public readonly List<SecretDeletionRequest> Deletions = [];
        public readonly TaskCompletionSource KeyWindowOpen = new(), KeyWindowClosed = new();

        public Task<AgentConsentAnswer> AskAgentAsync(AgentConsentModel model, CancellationToken ct)
        {
            Interlocked.Increment(ref Asked);
            // Keeps the identity so that a test can compare the bridge path and process id.
            Seen = model.Identity;
            return Task.FromResult(new AgentConsentAnswer(Answer, FullAccess));
        }

        /// <summary>Types a key and saves it as the key window does; or holds the window open until the agent goes.</summary>
        public async Task<RegistryOperationResult> RequestApiKeyEntryAsync(ApiKeyEntryRequest request, CancellationToken ct)
        {
            // Saves with the actor and full access carried by the request, just as an
            // agent-initiated entry would.
            if (!HoldKeyWindow) return await Registry.SetApiKeyAsync(request.SourceId, "sk-or-v1-typed", request.Actor, request.FullAccess);
            KeyWindowOpen.TrySetResult();
            // Waits until the token is cancelled, which makes Task.Delay throw, so the return
            // below is never reached; the finally block signals that the window closed.
            try { await Task.Delay(Timeout.Infinite, ct); }
            finally { KeyWindowClosed.TrySetResult(); }
            return RegistryOperationResult.Failure("unreachable");
        }

        public Task<bool> ConfirmEndpointAsync(EndpointConfirmationRequest request, CancellationToken ct)
        {
            // Records the request and answers with ConfirmEndpoint.
            Endpoints.Add(request);
            return Task.FromResult(ConfirmEndpoint);
        }

        public Task<bool> ConfirmSecretDeletionAsync(SecretDeletionRequest request, CancellationToken ct)
        {
            // Records the request and answers with DeleteKey.
            Deletions.Add(request);
            return Task.FromResult(DeleteKey);
        }
    }

    /// <summary>Reads the bridge's process id and program from the socket (Linux); the parent is an agent program.</summary>
    private sealed class Peer : IAgentProcessInfo
    {
        /// <summary>
        /// On other systems the process id is fixed at 4242.
        /// </summary>
        public int? PeerProcessId(int socket) => OperatingSystem.IsLinux() ? LinuxAgentProcessInfo.PeerProcessId(socket) : 4242;
        /// <summary>
        /// Falls back to a fixed bridge path when the image path is unknown; the parent program
        /// path is always /usr/local/bin/claude.
        /// </summary>
        public ObservedAgentProcess Describe(int pid) =>
            new((OperatingSystem.IsLinux() ? LinuxAgentProcessInfo.ImagePath(pid) : null) ?? "/opt/calrizo/calrizo-mcp", "/usr/local/bin/claude", (uint)pid, null);
    }
}
