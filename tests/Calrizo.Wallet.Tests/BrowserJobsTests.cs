/*
 * Drives the wallet end to end the way a browser page would. Each test writes length-framed JSON
 * into an anonymous pipe read by a HostRelay, which connects over a named pipe (a socket file off
 * Windows) to a FrameServer feeding WalletEngine.HandleAsync, and reads replies and picture frames
 * back from a second anonymous pipe. A scripted Person answers the engine's questions and records
 * which ones were asked, while fake text, speech, image and guard sources take the place of real
 * ones. Each test instance gets its own settings home, pipe name and id counter, so the store and
 * activity log it asserts on hold only its own traffic.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Guard;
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
    /// <summary>
    /// Off Windows the pipe is a Unix domain socket file, and the name is cut to eight hex
    /// characters to keep the temp path short, since such socket paths have a small length limit.
    /// </summary>
    private readonly string _pipe = OperatingSystem.IsWindows() ? "calrizo-test-" + Guid.NewGuid().ToString("N")
        : Path.Combine(Path.GetTempPath(), "cz-" + Guid.NewGuid().ToString("N")[..8] + ".sock");
    private readonly SettingsStore _store;
    private readonly ActivityLog _activity;
    private readonly Person _person = new();
    /// <summary>
    /// The engine reads these lists through lambdas each time it uses them, so sources a test adds
    /// after construction are still seen.
    /// </summary>
    private readonly List<ITextSource> _texts = [];
    private readonly List<ISpeechSource> _speech = [];
    private readonly Guard _guard = new();
    private readonly WalletEngine _engine;
    /// <summary>
    /// Cancelling this drops the wallet's end of the pipe mid-call, which
    /// TheWalletGoingAwayMidRequestAnswersUnavailable relies on and Dispose uses for teardown.
    /// </summary>
    private readonly CancellationTokenSource _walletGone = new();
    private readonly Task _wallet;
    /// <summary>
    /// Test writes go into _toRelay and become the relay's input, and the relay's output comes back
    /// through _fromRelay.
    /// </summary>
    private readonly AnonymousPipeServerStream _toRelay = new(PipeDirection.Out);
    private readonly AnonymousPipeServerStream _fromRelay = new(PipeDirection.In);
    private readonly Task _relay;
    /// <summary>
    /// The last id given by Send, which Ask matches each reply against.
    /// </summary>
    private int _id;

    public BrowserJobsTests()
    {
        _store = new SettingsStore(_home);
        _activity = new ActivityLog(_home);
        _engine = new WalletEngine(_store, _activity, _person, () => _speech, () => _texts, guard: _guard);
        var server = new NamedPipeServerStream(_pipe, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // The wallet's pipe end as PipeServer serves it; _walletGone closes it under a call.
        _wallet = Task.Run(async () =>
        {
            await using var _ = server;
            // WaitAsync ends the task on cancellation even if ServeAsync does not return on its
            // own.
            await server.WaitForConnectionAsync(_walletGone.Token);
            await new FrameServer((m, pictures, ct) => _engine.HandleAsync(m, ct, pictures), 16)
                .ServeAsync(server, _walletGone.Token).WaitAsync(_walletGone.Token);
        });
        // The relay holds the client ends of both anonymous pipes and reaches the wallet through
        // Connector with the same pipe name; its task finishes once its input pipe closes.
        _relay = new HostRelay(new AnonymousPipeClientStream(PipeDirection.In, _toRelay.ClientSafePipeHandle),
            new AnonymousPipeClientStream(PipeDirection.Out, _fromRelay.ClientSafePipeHandle), new Connector(_pipe)).RunAsync();
    }

    public void Dispose()
    {
        // Closing the relay's pipes first lets it end before the wallet goes.
        _toRelay.Dispose();
        _fromRelay.Dispose();
        _walletGone.Cancel();
        // The engine may still be writing its last activity line as the wallet goes.
        try { Directory.Delete(_home, true); } catch (IOException) { }
    }

    [Fact]
    public async Task AGrantRequestAsksTheNoticeAndConsentAndStoresTheSite()
    {
        Route(new FakeText("local", false));

        await Grant();
        // The grant is stored as an allowed site record holding only the skill the manifest asked
        // for.
        var site = _store.Read(s => s.Site(Origin)!);
        Assert.Equal((SiteStatus.Allowed, "text.generate"), (site.Status, string.Join(",", site.Skills)));
        // Without a click only the quiet badge; with "decide on my own" the same ask is granted at once.
        Assert.Equal("unavailable", (await Ask(Request(click: false)))["error"]!.GetValue<string>());
        _engine.SetAutoDecide(Origin, true);
        Assert.True((await Ask(Request(click: false)))["ok"]!.GetValue<bool>());

        Assert.Equal(["notice", "consent", "quiet"], _person.Asked);
        // Recent returns the newest entries first, so Reverse puts the outcomes oldest first.
        Assert.Equal(["allowed", "held", "auto"], _activity.Recent(3).Select(e => e.Outcome).Reverse());
    }

    [Fact]
    public async Task TheBrowserLeavingMidRequestClosesTheOpenNotice()
    {
        // HoldNotice keeps the notice open, so the request is still waiting on the person when the
        // browser side goes away.
        _person.HoldNotice = true;
        await Send(Request(click: true));
        await _person.NoticeOpen.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Disposing the write end is the browser leaving: the relay sees its input end and
        // finishes, and the engine closes the open notice with TimedOut.
        _toRelay.Dispose();
        await _relay.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(NoticeAnswer.TimedOut, await _person.NoticeClosed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task ADeclinedSiteIsRefusedWithoutAsking()
    {
        Route(new FakeText("local", false));
        // A stored Declined record makes the engine refuse at once, and the empty Asked list shows
        // that no notice was opened.
        _store.Update(s => s.AddSite(new SiteRecord { Origin = Origin, Status = SiteStatus.Declined }));

        Assert.Equal("unavailable", (await Ask(Request(click: true)))["error"]!.GetValue<string>());
        Assert.Empty(_person.Asked);
    }

    [Fact]
    public async Task TextFallsOverToAPaidSourceAskedOnceForAlways()
    {
        // The local source fails on every call, so each call falls to the paid cloud source, and
        // answering Always to the paid question keeps the second call from asking again.
        Route(new FakeText("local", false) { Fails = true }, new FakeText("cloud", true));
        _person.Paid = PaidAnswer.Always;
        var session = await Grant();

        var first = await Call(session, "text.generate", new JsonObject { ["prompt"] = "Hi" });
        var second = await Call(session, "text.generate", new JsonObject { ["prompt"] = "Again" });

        Assert.Equal(("cloud: Hi", "api-key"), (first["output"]!["text"]!.GetValue<string>(), first["receipt"]!["provider"]!.GetValue<string>()));
        Assert.Equal("cloud: Again", second["output"]!["text"]!.GetValue<string>());
        Assert.Single(_person.Asked, "paid");
        Assert.Equal("local → cloud", _activity.Recent(1)[0].Fallback);
        // Today gives the site's money and call count for the day: (0.02, 2) after the two paid
        // calls.
        Assert.Equal((0.02m, 2), _activity.Today(DateTimeOffset.Now, Origin));
    }

    [Fact]
    public async Task ASpeechClipIsTranscribedByTheNextSpeechSource()
    {
        // Both speech sources are stops of the audio.transcribe chain in this order, so the
        // failing one is tried first and the next one answers.
        _speech.AddRange([new Speech("deaf") { Fails = true }, new Speech("ears")]);
        _store.Update(s => s.Chains.Add(new SkillChain
        {
            Skill = "audio.transcribe",
            Stops = [new ChainStop { SourceId = "deaf" }, new ChainStop { SourceId = "ears" }],
        }));
        var session = await Grant("audio.transcribe");
        // The clip holds 16 000 silent samples, and the assertions below show they reach the
        // source with the same count and are logged as a one-second clip.
        var clip = Convert.ToBase64String(Wav.Encode(new float[16_000], Wav.SampleRate));

        var heard = await Call(session, "audio.transcribe", new JsonObject { ["audio"] = clip });

        Assert.True(heard["ok"]!.GetValue<bool>(), heard.ToJsonString());
        Assert.Equal("ears heard 16000 samples", heard["output"]!["text"]!.GetValue<string>());
        Assert.Equal(("deaf → ears", 1.0), (_activity.Recent(1)[0].Fallback, _activity.Recent(1)[0].ClipSeconds));
    }

    [Fact]
    public async Task PicturesReachTheBrowserAsFramesUntilTheMinuteIsFull()
    {
        // Painter derives from FakeText, so it goes in the text list, and its openrouter setting
        // with image.generate lets the grant's min-one-model rule and the call's model parameter
        // find it.
        var painter = new Painter();
        _texts.Add(painter);
        _store.Update(s => s.Sources.Add(new SourceSetting { Id = painter.Id, Kind = "openrouter", Model = "stub/painter", Skills = ["image.generate"], Outputs = ["image"] }));
        var session = await Grant(new JsonObject { ["image.generate"] = new JsonObject { ["models"] = new JsonObject { ["min"] = 1 } } });
        JsonObject Draw() => new() { ["prompt"] = "A mug", ["count"] = 4 };

        // Five rounds of four pictures make 20, the most a minute allows; the sixth call is
        // refused before it reaches the painter, so Calls stays at 5.
        for (var round = 0; round < 5; round++)
        {
            var drawn = await Call(session, "image.generate", Draw(), new JsonObject { ["model"] = "stub/painter" });
            Assert.True(drawn["ok"]!.GetValue<bool>(), drawn.ToJsonString());
            Assert.Equal(4, drawn["output"]!["images"]!.AsArray().Count);
            // After each response the pictures follow as separate frames, one per picture, indexed
            // from 0 and carrying the bytes in base64.
            for (var picture = 0; picture < 4; picture++)
            {
                var frame = await Next();
                Assert.Equal(("image", picture), (frame["type"]!.GetValue<string>(), frame["index"]!.GetValue<int>()));
                Assert.Equal(Painter.Picture(picture), Convert.FromBase64String(frame["data"]!.GetValue<string>()));
            }
        }
        var refused = await Call(session, "image.generate", Draw(), new JsonObject { ["model"] = "stub/painter" });

        Assert.Equal("more than 20 pictures a minute", refused["message"]!.GetValue<string>());
        Assert.Equal(5, painter.Calls);
    }

    [Fact]
    public async Task PastTheMoneyOfTheDayTheRaiseLetsTheCallGoOnAndNoRefusesIt()
    {
        Route(new FakeText("cloud", true));
        _person.Paid = PaidAnswer.Always;
        _person.Raise = 0.05m;
        // The 0.005 USD day limit is below one cloud call, so the first call asks for a raise; the
        // question shows $0.005 → $0.01, and the person's 0.05 is what the site record stores.
        _store.Update(s => s.Limits.SitePerDay = "0.005 USD");
        var session = await Grant();

        Assert.True((await Call(session, "text.generate", new JsonObject { ["prompt"] = "One" }))["ok"]!.GetValue<bool>());
        Assert.Equal("$0.005 → $0.01", _person.Raised[0].Label + " → " + _person.Raised[0].NewText);
        Assert.Equal("0.05 USD", _store.Read(s => s.Site(Origin)!.PerDay));
        // The lower limit written to the store takes effect only once LimitsChanged tells the
        // engine, and with no raise given this time the second call is refused with the money
        // limit.
        _store.Update(s => s.Site(Origin)!.PerDay = "0.015 USD");
        _engine.LimitsChanged(Origin);
        _person.Raise = null;
        var refused = await Call(session, "text.generate", new JsonObject { ["prompt"] = "Two" });

        Assert.Equal(("limit", "money per day"), (refused["error"]!.GetValue<string>(), refused["message"]!.GetValue<string>()));
        // The paid question comes only in the first call because Always covers the second, and the
        // second call's unanswered raise ends in an info message.
        Assert.Equal(["notice", "consent", "raise", "paid", "raise", "info"], _person.Asked);
    }

    [Fact]
    public async Task TheGuardHoldsWhatASiteSendsToTheAgentUntilThePersonLetsItThrough()
    {
        var agent = new FakeAgent();
        _texts.Add(agent);
        _store.Update(s => s.Sources.Add(new SourceSetting { Id = agent.Id, Kind = "agent", Label = "Agent", AgentFlavor = "claude" }));
        // Only an agent-kind source matches this grant, so both calls go to FakeAgent, and the
        // guard holds each one while Verdict stays Hold.
        var session = await Grant(new JsonObject { ["text.generate"] = new JsonObject { ["models"] = new JsonObject { ["kind"] = "agent" } } });
        _guard.Verdict = new GuardVerdict(GuardOutcome.Hold, [new GuardFinding("harm", "it could harm you", 0.9, true)], 0m);

        var held = await Call(session, "text.generate", new JsonObject { ["prompt"] = "harm them" });
        // The verdict still says Hold for the second call, so the person's Allow is what lets it
        // through; agent.Calls of 1 shows the held call never reached the agent.
        _person.Guard = GuardAnswer.Allow;
        var through = await Call(session, "text.generate", new JsonObject { ["prompt"] = "harm them" });

        Assert.Equal("held by the guard", held["message"]!.GetValue<string>());
        Assert.Equal("agent: harm them", through["output"]!["text"]!.GetValue<string>());
        Assert.Equal(1, agent.Calls);
    }

    [Fact]
    public async Task TheSitesPageChangesWhatTheNextCallGets()
    {
        Route(new FakeText("local", false));
        var session = await Grant();
        _engine.SetAutoDecide(Origin, true);

        // Pausing ends the live session and holds new unclicked requests behind a quiet badge even
        // with auto-decide on, and Resume brings auto-decide back with a new session.
        _engine.Pause(Origin);
        Assert.Equal("no such session", (await Call(session, "text.generate", new JsonObject { ["prompt"] = "Hi" }))["message"]!.GetValue<string>());
        Assert.Equal("unavailable", (await Ask(Request(click: false)))["error"]!.GetValue<string>());
        _engine.Resume(Origin);
        session = (await Ask(Request(click: false)))["session"]!.GetValue<string>();
        Assert.True((await Call(session, "text.generate", new JsonObject { ["prompt"] = "Hi" }))["ok"]!.GetValue<bool>());
        // Revoking removes the grant, so the next unclicked request is held again and asks quiet
        // once more.
        _engine.Revoke(Origin, "test");
        Assert.Equal("unavailable", (await Ask(Request(click: false)))["error"]!.GetValue<string>());

        Assert.Equal(["notice", "consent", "quiet", "quiet"], _person.Asked);
        // Only request entries are kept, and Skip(1) drops the first grant's allowed outcome,
        // leaving held, auto, held.
        Assert.Equal(["held", "auto", "held"], _activity.Recent(20).Where(e => e.Kind == "request").Select(e => e.Outcome).Reverse().Skip(1));
    }

    [Fact]
    public async Task AFrameThatIsNoRequestIsDroppedAndTheNextAnswered()
    {
        // Neither frame is a usable request: the first is not JSON, and the second has an object
        // as its id. Both are dropped without a reply, so Ask's id check confirms that the next
        // reply belongs to the status frame.
        await Framing.WriteAsync(_toRelay, "{not json"u8.ToArray());
        await Framing.WriteAsync(_toRelay, "{\"id\":{},\"type\":\"status\"}"u8.ToArray());

        Assert.True((await Ask(new JsonObject { ["type"] = "status" }))["running"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TheWalletGoingAwayMidRequestAnswersUnavailable()
    {
        _person.HoldNotice = true;
        await Send(Request(click: true));
        await _person.NoticeOpen.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // Cancelling closes the wallet's pipe while the notice is still open, and the relay still
        // answers the pending request, with unavailable.
        _walletGone.Cancel();

        Assert.Equal("unavailable", (await Next())["result"]!["error"]!.GetValue<string>());
    }

    /// <summary>
    /// Each source becomes a stop of the text.generate chain in the order given, which is the order
    /// the fallback tries them in.
    /// </summary>
    private void Route(params ITextSource[] sources)
    {
        _texts.AddRange(sources);
        _store.Update(s => s.Chains.Add(new SkillChain
        {
            Skill = "text.generate",
            Stops = sources.Select(x => new ChainStop { SourceId = x.Id }).ToList(),
        }));
    }

    /// <summary>
    /// Without skills the manifest asks for text.generate with no extra rules.
    /// </summary>
    private static JsonObject Request(bool click, JsonObject skills = null) => new()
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
                ["skills"] = skills ?? new JsonObject { ["text.generate"] = new JsonObject() },
            },
        },
    };

    private Task<string> Grant(string skill) => Grant(new JsonObject { [skill] = new JsonObject() });

    /// <summary>A grant after a click, the person saying yes to all.</summary>
    private async Task<string> Grant(JsonObject skills = null)
    {
        var granted = await Ask(Request(true, skills));
        Assert.True(granted["ok"]!.GetValue<bool>(), _activity.Recent(1)[0].Outcome + " " + _activity.Recent(1)[0].Note);
        return granted["session"]!.GetValue<string>();
    }

    /// <summary>
    /// The given value goes out as params and may be null.
    /// </summary>
    private Task<JsonObject> Call(string session, string skill, JsonObject input, JsonObject given = null) => Ask(new JsonObject
    {
        ["type"] = "call",
        ["origin"] = Origin,
        ["payload"] = new JsonObject { ["session"] = session, ["skill"] = skill, ["input"] = input, ["params"] = given },
    });

    /// <summary>
    /// Numbers the frame before sending it, so ids rise by one per frame and Ask can match the
    /// reply.
    /// </summary>
    private Task Send(JsonObject frame)
    {
        frame["id"] = ++_id;
        return Framing.WriteAsync(_toRelay, Encoding.UTF8.GetBytes(frame.ToJsonString()));
    }

    /// <summary>
    /// Fails the test after 20 seconds when no frame comes, instead of hanging.
    /// </summary>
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

    /// <summary>
    /// Fails throws while TranscribeAsync is being called rather than in a returned task, and the
    /// fallback still moves on to the next source.
    /// </summary>
    private sealed class Speech(string id) : ISpeechSource
    {
        public bool Fails { get; set; }
        public string Id => id;
        public string Name => id;
        public string Runs => "this-device";
        public string ProviderKind => "local-model";
        public IReadOnlyList<string> Languages => [];
        public int LanguageCount => 0;
        public bool Paid => false;
        public double ApproxSeconds => 1;
        public SourceState State => SourceState.Ready;
        public string StateText => "ready";
        public decimal EstimateCost(double clipSeconds) => 0m;

        public Task<Transcript> TranscribeAsync(float[] samples, string language, CancellationToken ct) => Fails
            ? throw new InvalidOperationException("the runtime answered 500")
            : Task.FromResult(new Transcript(id + " heard " + samples.Length + " samples", 0m));
    }

    private sealed class Painter() : FakeText("openrouter:stub/painter", false), IImageSource
    {
        /// <summary>
        /// PNG signature bytes with the index appended, so each picture in a set differs and can be
        /// matched to its frame.
        /// </summary>
        public static byte[] Picture(int index) => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, (byte)index];
        public decimal EstimateImageCost(ImageRequest request) => 0m;

        public Task<ImageAnswer> GenerateImageAsync(ImageRequest request, CancellationToken ct)
        {
            Calls++;
            return Task.FromResult(new ImageAnswer(Enumerable.Range(0, request.Count).Select(Picture).ToList(), 0m));
        }
    }

    /// <summary>
    /// The test sets Verdict for request checks, while purpose checks always pass, so the grant
    /// itself is never held.
    /// </summary>
    private sealed class Guard : IGuard
    {
        public GuardVerdict Verdict { get; set; } = new(GuardOutcome.Pass, [], 0m);
        public Task<GuardVerdict> CheckRequestAsync(GuardRequest request, CancellationToken ct) => Task.FromResult(Verdict);
        public Task<GuardVerdict> CheckPurposeAsync(string origin, string purpose, string abilities, CancellationToken ct) =>
            Task.FromResult(new GuardVerdict(GuardOutcome.Pass, [], 0m));
    }
}
