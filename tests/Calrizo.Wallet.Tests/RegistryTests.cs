using System.IO.Pipes;
using System.Net;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Registry;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Xunit;

namespace Calrizo.Wallet.Tests;

// An agent manages the wallet through the agent pipe: the visitor's consent is played by the test,
// and every tool goes through the registry service to the settings.
public class RegistryTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-registry-").FullName;
    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly SecretStore _secrets;
    private readonly Visitor _visitor = new();
    private readonly RegistryPlatformService _registry;
    private readonly AgentPipeServer _server;

    public RegistryTests()
    {
        _store = new SettingsStore(_home);
        _activity = new ActivityLog(_home);
        _secrets = new SecretStore(Path.Combine(_home, "secrets.dat"), new LinuxSecretProtector(null, new MemoryKey()));
        var registry = _registry = new RegistryPlatformService(_store, _secrets, _activity, new NoRuntimes(), () => [], () => [],
            (_, _) => null, _ => null, (host, _) => Task.FromResult(host == "models.example" ? new[] { IPAddress.Parse("192.168.1.20") } : []));
        _server = new AgentPipeServer(registry, _store, _activity, null, new Peer(), _visitor, _visitor, _visitor, Path.Combine(_home, "mcp.sock"));
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        Directory.Delete(_home, true);
    }

    [Fact]
    public async Task AnAllowedAgentAddsChangesOrdersSwitchesAndRemovesSources()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        var (hello, call) = await ConnectAsync();
        Assert.Equal("hello", (string)hello["type"]);

        var studio = await call("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" });
        var ollama = await call("add_source", new() { ["kind"] = "ollama", ["model"] = "llama3.2", ["label"] = "Llama\u202E at home" });
        Assert.True((bool)studio["ok"], studio.ToJsonString());
        string a = (string)studio["source_id"], b = (string)ollama["source_id"];
        Assert.Equal("lmstudio:qwen3-8b@http://127.0.0.1:1234", a);
        Assert.False((bool)(await call("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" }))["ok"]);

        Assert.True((bool)(await call("update_source", new() { ["source_id"] = a, ["languages"] = new JsonArray("de-DE", "en") }))["ok"]);
        Assert.True((bool)(await call("set_order", new() { ["skill"] = "text.generate", ["source_ids"] = new JsonArray(b, a) }))["ok"]);
        Assert.False((bool)(await call("set_order", new() { ["skill"] = "text.generate", ["source_ids"] = new JsonArray("nowhere") }))["ok"]);
        Assert.True((bool)(await call("enable_source", new() { ["source_id"] = a, ["enabled"] = false }))["ok"]);
        Assert.False((bool)(await call("set_order", new() { ["skill"] = "text.generate", ["source_ids"] = new JsonArray(a) }))["ok"]);
        Assert.False((bool)(await call("enable_source", new() { ["source_id"] = a }))["ok"]);

        var settings = _store.Snapshot();
        Assert.Equal(["de", "en"], settings.Source(a).Languages);
        Assert.False(settings.Source(a).Enabled);
        Assert.True(settings.Source(a).EndpointConfirmed && settings.Source(a).AddedByAgent);
        Assert.Equal("Llama at home", settings.Source(b).Label);
        Assert.Equal([b, a], settings.Chains.Single(c => c.Skill == "text.generate").Stops.Select(s => s.SourceId));

        Assert.True((bool)(await call("remove_source", new() { ["source_id"] = a }))["ok"]);
        settings = _store.Snapshot();
        Assert.Null(settings.Source(a));
        Assert.Equal([b], settings.Chains.Single(c => c.Skill == "text.generate").Stops.Select(s => s.SourceId));
        Assert.Contains(_activity.Recent(20), e => e.Actor == "Test agent (agent)" && e.Outcome == "removed");
        Assert.Equal(1, _visitor.Asked);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task AnotherComputerIsSavedOnlyOnceTheVisitorConfirmsIt(bool confirmed)
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        _visitor.ConfirmEndpoint = confirmed;
        var (_, call) = await ConnectAsync();

        var added = await call("add_source", new() { ["kind"] = "openai-compatible", ["model"] = "m", ["endpoint"] = "http://models.example:8080/v1" });

        var asked = Assert.Single(_visitor.Endpoints);
        Assert.False(asked.IsLoopback);
        Assert.Equal(["192.168.1.20"], asked.ResolvedAddresses);
        Assert.Equal(confirmed, (bool)added["ok"]);
        var saved = _store.Snapshot().Sources.SingleOrDefault();
        Assert.Equal(confirmed, saved is { EndpointConfirmed: true, ConfirmedAddressClass: "private" });
        if (confirmed) Assert.True(EndpointPolicy.IsAllowedAtUse(IPAddress.Parse("192.168.1.30"), saved.ConfirmedAddressClass, saved.ConfirmedAddresses));
        if (confirmed) Assert.False(EndpointPolicy.IsAllowedAtUse(IPAddress.Loopback, saved.ConfirmedAddressClass, saved.ConfirmedAddresses));
    }

    [Fact]
    public async Task TheVisitorsNewAddressForAnAgentsSourceBecomesTheirsAndKeepsItsPlaceInTheRoute()
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        var (_, call) = await ConnectAsync();
        var id = (string)(await call("add_source", new() { ["kind"] = "lmstudio", ["model"] = "qwen3-8b" }))["source_id"];
        Assert.True(_registry.SetOrder("text.generate", "en-GB", [id], RegistryPlatformService.Visitor).Ok);

        var moved = _registry.UpdateSource(id, new(Endpoint: "http://192.168.1.9:1234/v1"), RegistryPlatformService.Visitor);

        Assert.True(moved.Ok, moved.Message);
        var source = _store.Snapshot().Source(moved.Id);
        Assert.Equal((false, true, null), (source.AddedByAgent, source.EndpointConfirmed, source.ConfirmedAddressClass));
        Assert.Equal([moved.Id], _registry.ListChains("text.generate").Single(c => c.Language == "en").OrderedSourceIds);
        Assert.Empty(_visitor.Endpoints);
    }

    [Theory]
    [InlineData(AgentConsentDecision.Block, 1)]
    [InlineData(AgentConsentDecision.NotNow, 2)]
    public async Task ARefusedAgentGetsNoHelloAndOnlyABlockIsRemembered(AgentConsentDecision decision, int asked)
    {
        _visitor.Answer = decision;
        var (first, _) = await ConnectAsync();
        var (second, _) = await ConnectAsync();

        Assert.Null(first["type"]);
        Assert.False((bool)second["ok"]);
        Assert.Equal(asked, _visitor.Asked);
        Assert.Equal(decision == AgentConsentDecision.Block ? "blocked" : null, _store.Snapshot().Agents.SingleOrDefault()?.Status);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AnAgentSuppliedKeyAndSiteToolsNeedFullAccess(bool full)
    {
        _visitor.Answer = AgentConsentDecision.Allow;
        _visitor.FullAccess = full;
        var (_, call) = await ConnectAsync();
        var id = (string)(await call("add_source", new() { ["kind"] = "openrouter", ["model"] = "openai/gpt-4o-mini" }))["source_id"];

        var key = await call("set_api_key", new() { ["source_id"] = id, ["key"] = "sk-or-v1-test" });
        var limits = await call("set_limits", new() { ["origin"] = "https://nowhere.example", ["budget"] = "0.50" });

        Assert.Equal(full, (bool)key["ok"]);
        Assert.Equal(full ? "sk-or-v1-test" : null, _secrets.Get("openrouter"));
        Assert.DoesNotContain("sk-or-v1-test", key.ToJsonString());
        Assert.Contains(full ? "no site" : "Full access", (string)limits["error"]);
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
        Assert.False(EndpointPolicy.Check(endpoint, false).NeedsConfirmation);
    }

    // ---- The bridge's side, played by the test ------------------------------------------

    private async Task<(JsonObject Hello, Func<string, JsonObject, Task<JsonObject>> Call)> ConnectAsync()
    {
        var pipe = new NamedPipeClientStream(".", Path.Combine(_home, "mcp.sock"), PipeDirection.InOut, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
        await pipe.ConnectAsync(5000);
        await Framing.WriteAsync(pipe, AgentPipeProtocol.Serialize(new JsonObject { ["type"] = "hello", ["name"] = "Test agent", ["version"] = "0.1.0" }));
        var hello = AgentPipeProtocol.Parse(await Framing.ReadAsync(pipe));
        var next = 0;
        return (hello, async (operation, arguments) =>
        {
            var id = "r" + ++next;
            await Framing.WriteAsync(pipe, AgentPipeProtocol.Serialize(new JsonObject { ["type"] = "request", ["id"] = id, ["operation"] = operation, ["arguments"] = arguments }));
            var answer = AgentPipeProtocol.Parse(await Framing.ReadAsync(pipe).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(id, (string)answer["id"]);
            return answer;
        });
    }

    private sealed class Visitor : IAgentConsentUi, IEndpointConfirmationUi, ISecretDeletionUi
    {
        public AgentConsentDecision Answer;
        public bool FullAccess, ConfirmEndpoint;
        public int Asked;
        public readonly List<EndpointConfirmationRequest> Endpoints = [];

        public Task<AgentConsentAnswer> AskAgentAsync(AgentConsentModel model, CancellationToken ct)
        {
            Interlocked.Increment(ref Asked);
            return Task.FromResult(new AgentConsentAnswer(Answer, FullAccess));
        }

        public Task<RegistryOperationResult> RequestApiKeyEntryAsync(ApiKeyEntryRequest request, CancellationToken ct) =>
            Task.FromResult(RegistryOperationResult.Failure("The visitor cancelled."));

        public Task<bool> ConfirmEndpointAsync(EndpointConfirmationRequest request, CancellationToken ct)
        {
            Endpoints.Add(request);
            return Task.FromResult(ConfirmEndpoint);
        }

        public Task<bool> ConfirmSecretDeletionAsync(SecretDeletionRequest request, CancellationToken ct) => Task.FromResult(true);
    }

    private sealed class Peer : IAgentProcessInfo
    {
        public int? PeerProcessId(int socket) => 4242;
        public ObservedAgentProcess Describe(int pid) => new("/opt/calrizo/calrizo-mcp", "/usr/local/bin/claude", (uint)pid, null);
    }

    private sealed class NoRuntimes : IRuntimeScanner
    {
        public Task<IReadOnlyList<RuntimeInfo>> ScanAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<RuntimeInfo>>([]);
    }

    private sealed class MemoryKey : ISecretKeyItem
    {
        private byte[] _value;
        public byte[] Get() => _value;
        public void Set(byte[] value) => _value = value.ToArray();
    }
}
