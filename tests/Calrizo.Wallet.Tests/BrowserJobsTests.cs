using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Host;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Xunit;

namespace Calrizo.Wallet.Tests;

// A page's jobs end to end: frames into calrizo-host's relay, across the wallet's pipe to the engine, whose
// questions a scripted person answers, and the reply back to the browser.
public class BrowserJobsTests : IDisposable
{
    private const string Origin = "https://shop.example";
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-browser-").FullName;
    private readonly string _pipe = OperatingSystem.IsWindows() ? "calrizo-test-" + Guid.NewGuid().ToString("N")
        : Path.Combine(Path.GetTempPath(), "cz-" + Guid.NewGuid().ToString("N")[..8] + ".sock");
    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly Person _person = new();
    private readonly List<ITextSource> _texts = [];
    private readonly List<ISpeechSource> _speech = [];
    private readonly WalletEngine _engine;
    private readonly CancellationTokenSource _walletGone = new();
    private readonly Task _wallet;
    private readonly AnonymousPipeServerStream _toRelay = new(PipeDirection.Out);
    private readonly AnonymousPipeServerStream _fromRelay = new(PipeDirection.In);
    private readonly Task _relay;
    private int _id;

    public BrowserJobsTests()
    {
        _store = new SettingsStore(_home);
        _activity = new ActivityLog(_home);
        _engine = new WalletEngine(_store, _activity, _person, () => _speech, () => _texts);
        var server = new NamedPipeServerStream(_pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // The wallet's pipe end as PipeServer serves it; _walletGone closes it under a call.
        _wallet = Task.Run(async () =>
        {
            await using var _ = server;
            await server.WaitForConnectionAsync(_walletGone.Token);
            await new FrameServer((m, pictures, ct) => _engine.HandleAsync(m, ct, pictures), 16)
                .ServeAsync(server, _walletGone.Token).WaitAsync(_walletGone.Token);
        });
        _relay = new HostRelay(new AnonymousPipeClientStream(PipeDirection.In, _toRelay.ClientSafePipeHandle),
            new AnonymousPipeClientStream(PipeDirection.Out, _fromRelay.ClientSafePipeHandle), new Connector(_pipe)).RunAsync();
    }

    public void Dispose()
    {
        _toRelay.Dispose();
        _fromRelay.Dispose();
        _walletGone.Cancel();
        Directory.Delete(_home, true);
    }

    [Fact]
    public async Task AGrantRequestAsksTheNoticeAndConsentAndStoresTheSite()
    {
        Route(new Text("local", false));
        var granted = await Ask(Request(click: true));
        Assert.True(granted["ok"]!.GetValue<bool>(), granted.ToJsonString());
        Assert.Equal(["notice", "consent"], _person.Asked);
        var site = _store.Read(s => s.Site(Origin)!);
        Assert.Equal((SiteStatus.Allowed, "text.generate"), (site.Status, string.Join(",", site.Skills)));

        // Without a click only the quiet badge; with "decide on my own" the same ask is granted at once.
        var quiet = await Ask(Request(click: false));
        Assert.Equal("held", _activity.Recent(1)[0].Outcome);
        _engine.SetAutoDecide(Origin, true);
        Assert.True((await Ask(Request(click: false)))["ok"]!.GetValue<bool>());
        Assert.Equal(["notice", "consent", "quiet"], _person.Asked);
        // A blocked site hears what a missing wallet says.
        _engine.Block(Origin, true);
        Assert.Equal("unavailable", (await Ask(Request(click: true)))["error"]!.GetValue<string>());
    }

    [Fact]
    public async Task TheBrowserLeavingMidRequestClosesTheOpenNotice()
    {
        _person.HoldNotice = true;
        await Send(Request(click: true));
        await _person.NoticeOpen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        _toRelay.Dispose();
        await _relay.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(NoticeAnswer.TimedOut, await _person.NoticeClosed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    private void Route(params ITextSource[] sources)
    {
        _texts.AddRange(sources);
        _store.Update(s => s.Chains.Add(new SkillChain
        {
            Skill = "text.generate",
            Stops = sources.Select(x => new ChainStop { SourceId = x.Id }).ToList(),
        }));
    }

    private static JsonObject Request(bool click, params string[] skills) => new()
    {
        ["type"] = "request",
        ["origin"] = Origin,
        ["userActivation"] = click,
        ["payload"] = new JsonObject
        {
            ["manifest"] = new JsonObject
            {
                ["calrizo"] = "1",
                ["purpose"] = new JsonObject { ["summary"] = "Writes product texts" },
                ["skills"] = new JsonObject((skills.Length == 0 ? ["text.generate"] : skills)
                    .Select(k => KeyValuePair.Create(k, (JsonNode)new JsonObject()))),
            },
        },
    };

    private Task Send(JsonObject frame)
    {
        frame["id"] = ++_id;
        return Framing.WriteAsync(_toRelay, Encoding.UTF8.GetBytes(frame.ToJsonString()));
    }

    private async Task<JsonObject> Next() =>
        JsonNode.Parse((await Framing.ReadAsync(_fromRelay).WaitAsync(TimeSpan.FromSeconds(20)))!)!.AsObject();

    /// <summary>The result of one request frame.</summary>
    private async Task<JsonObject> Ask(JsonObject frame)
    {
        await Send(frame);
        var reply = await Next();
        Assert.Equal((_id, "response"), (reply["id"]!.GetValue<int>(), reply["type"]!.GetValue<string>()));
        return reply["result"]!.AsObject();
    }

    private sealed class Connector(string pipe) : IWalletConnector
    {
        public async Task<Stream> ConnectAsync(bool startIfNeeded, CancellationToken ct)
        {
            var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
            await client.ConnectAsync(5000, ct);
            return client;
        }
    }

    // The person at the wallet's windows, with scripted answers.
    private sealed class Person : IWalletUi
    {
        public List<string> Asked { get; } = [];
        public bool HoldNotice { get; set; }
        public PaidAnswer Paid { get; set; } = PaidAnswer.Once;
        public decimal? Raise { get; set; }
        public GuardAnswer Guard { get; set; } = GuardAnswer.Refuse;
        public TaskCompletionSource NoticeOpen { get; } = new();
        public TaskCompletionSource<NoticeAnswer> NoticeClosed { get; } = new();

        public async Task<NoticeAnswer> ShowNoticeAsync(NoticeModel model, CancellationToken ct)
        {
            Asked.Add("notice");
            if (!HoldNotice) return NoticeAnswer.Show;
            NoticeOpen.SetResult();
            // The toast stays until its token closes it, as DesktopUi's CloseOn does.
            try { await Task.Delay(Timeout.Infinite, ct); }
            catch (OperationCanceledException) { NoticeClosed.SetResult(NoticeAnswer.TimedOut); }
            return NoticeAnswer.TimedOut;
        }

        public Task<ConsentAnswer> ShowConsentAsync(ConsentModel model, CancellationToken ct)
        {
            Asked.Add("consent");
            return Task.FromResult(new ConsentAnswer(true, model.Budget, false, []));
        }

        public Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct)
        {
            Asked.Add("paid");
            return Task.FromResult(Paid);
        }

        public Task<decimal?> AskRaiseAsync(RaiseModel model, CancellationToken ct)
        {
            Asked.Add("raise");
            return Task.FromResult(Raise);
        }

        public Task<GuardAnswer> AskGuardAsync(GuardPrompt model, CancellationToken ct)
        {
            Asked.Add("guard");
            return Task.FromResult(Guard);
        }

        public void ShowInfo(InfoModel model) => Asked.Add("info");
        public IDisposable ShowPreparing(PreparingModel model) => null;
        public void QuietRequest(string origin) => Asked.Add("quiet");
        public void OpenSettings(string page = null) => Asked.Add("settings");
    }

    private sealed class Text(string id, bool paid) : ITextSource
    {
        public bool Fails { get; set; }
        public int Calls { get; private set; }
        public string Id => id;
        public string Name => id;
        public string Runs => paid ? "api-key" : "this-device";
        public string ProviderKind => paid ? "api-key" : "local-model";
        public IReadOnlyList<string> Languages => null;
        public bool Paid => paid;
        public SourceState State => SourceState.Ready;
        public string StateText => "ready";
        public decimal EstimateCost(TextRequest request) => paid ? 0.01m : 0m;

        public Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct)
        {
            Calls++;
            if (Fails) throw new TextSourceException("the runtime answered 500");
            return Task.FromResult(new TextAnswer(id + ": " + request.Messages[^1].Content, paid ? 0.01m : 0m, 5, 2));
        }
    }
}
