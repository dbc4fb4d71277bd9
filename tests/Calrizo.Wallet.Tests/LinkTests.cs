/*
 * Exercises DirectConnections end to end. A SiteEnd hands out a link with its check code, Open
 * shows a consent through the recording Ui, and once granted, the site calls the wallet over the
 * connection the wallet opened to it. The constructor wires one WalletEngine (with a local text
 * source that always answers the same text), a Pairings store and a short retry delay over a
 * temporary home. Other tests cover a paired site coming back, bad links refused with a logged
 * reason, and a second start passing its link through a named pipe to the running wallet's
 * handler.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using Calrizo.Stubs;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Direct;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;
using Xunit;

namespace Calrizo.Wallet.Tests;

// A site connected by its talnebex: link: the link handler, the consent it opens, the wallet's own
// connection to the site's end (the stand-in of stubs/SiteLink) and the hand-off from a second start.
public class LinkTests : IDisposable
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-link-").FullName;
    private readonly ActivityLog _activity;
    private readonly Ui _ui = new();
    private readonly WalletEngine _engine;
    private readonly Pairings _pairings;
    private readonly DirectConnections _direct;
    /// <summary>
    /// The site end starts listening during construction, so every test has it ready before it
    /// opens a link.
    /// </summary>
    private readonly SiteEnd _site = new SiteEnd().Start();

    public LinkTests()
    {
        var store = new SettingsStore(_home);
        // The chain routes text.generate to the local source only, so a granted call answers with
        // that source's fixed text.
        store.Update(s => s.Chains.Add(new SkillChain { Skill = "text.generate", Stops = [new ChainStop { SourceId = "local" }] }));
        _activity = new ActivityLog(_home);
        _engine = new WalletEngine(store, _activity, _ui, () => [], () => [new FakeText("local", false, "Local") { Answer = "Bonjour" }]);
        _pairings = new Pairings(_home);
        // Retrying after 100 ms lets a dropped connection come back well within the 10-second
        // waits.
        _direct = new DirectConnections(_engine, _pairings) { RetryAfter = TimeSpan.FromMilliseconds(100) };
    }

    public void Dispose()
    {
        // Connections are disposed before the site end. Deleting the home can still hit a held
        // file, and that IOException is ignored.
        _direct.Dispose();
        _site.Dispose();
        try { Directory.Delete(_home, true); } catch (IOException) { }
    }

    [Theory]
    [InlineData(false, false, true)]   // opened from the browser: the code is shown, no tick asked
    [InlineData(true, true, true)]     // pasted: Allow counts once the code is ticked as the same
    [InlineData(true, false, false)]
    public async Task ALinkAsksWithItsCheckCodeAndTheGrantedSiteCallsOverTheWalletsConnection(bool handed, bool ticked, bool granted)
    {
        // Tick becomes CheckConfirmed in the consent answer, which says whether the person ticked
        // the check code as the same.
        _ui.Tick = ticked;
        var (link, code) = _site.NewLink(Manifest());

        // The arguments are the link, the user-activation flag and whether the link was pasted.
        // Open returns null when it refuses the link.
        Assert.NotNull(_direct.Open(link, true, handed, out _));
        using var connection = await _site.NextAsync().WaitAsync(Wait);

        var shown = _ui.Consents.Single();
        // CheckRequired and Handed both follow handed. The third row shows that a pasted link
        // whose code is not ticked is declined, even though the answer was Allow.
        Assert.Equal((code, handed, handed, true), (shown.CheckCode, shown.CheckRequired, shown.Handed, shown.FromLink));
        // The route for any language names none, so the panel adds no " · " after "free".
        Assert.Null(shown.Rows.Single(r => r.Skill == "text.generate").Routes.Single().Language);
        Assert.Contains(_activity.Recent(5), e => e is { Kind: "request", Via: "link" } && e.Outcome == (granted ? "allowed" : "declined"));
        if (!granted)
        {
            // A declined site still receives a grant, but its session is null, and the test stops
            // there.
            Assert.Null(connection.Grant!["session"]);
            return;
        }
        var answer = await connection.SendAsync("call", new JsonObject
        {
            ["session"] = (string)connection.Grant!["session"],
            ["skill"] = "text.generate",
            ["input"] = new JsonObject { ["prompt"] = "Say hello" },
        });
        Assert.Equal("Bonjour", (string)answer!["output"]!["text"]);
        // After a successful call, the site counts as connected, a pairing is stored for its
        // origin, and the connection is logged.
        Assert.True(_direct.IsConnected(_site.Origin));
        Assert.NotNull(_pairings.Get(_site.Origin));
        Assert.Contains(_activity.Recent(5), e => e is { Kind: "link", Outcome: "connected" });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task APairedSiteComesBackOnItsOwnUnlessItIsPaused(bool paused)
    {
        // AutoDecide sets the consent answer's automatic flag, which lets the reconnection be
        // granted without showing a second consent.
        _ui.AutoDecide = true;
        _direct.Open(_site.NewLink(Manifest()).Link, true, false, out _);
        var first = await _site.NextAsync().WaitAsync(Wait);
        if (paused)
        {
            // Pausing ends the connection from the wallet's side. Without a pause, the site side
            // drops it instead, and the wallet is expected to reconnect.
            _engine.Pause(_site.Origin);
            await first.EndedAsync().WaitAsync(Wait);
        }
        else first.Dispose();

        var next = _site.NextAsync();
        if (paused)
        {
            // 600 ms leaves room for several 100 ms retries, so a paused site that was going to
            // reconnect would have shown up here.
            await Task.Delay(600);
            Assert.False(next.IsCompleted);
            Assert.False(_direct.IsConnected(_site.Origin));
            return;
        }
        using var again = await next.WaitAsync(Wait);
        // Renewed marks the new connection as the paired site's return, and the consent list still
        // holds only the first consent.
        Assert.True(again.Renewed);
        Assert.NotNull(again.Grant!["session"]);
        Assert.Single(_ui.Consents);
        Assert.Contains(_activity.Recent(10), e => e is { Kind: "request", Via: "link", Outcome: "auto" });
    }

    [Theory]
    [InlineData(12 * 1024, "12,288")]
    [InlineData(0, "which site")]
    public void ALinkPastTheLimitOrWithoutItsSiteIsRefusedWithItsReason(int pad, string reason)
    {
        var link = _site.NewLink(Manifest()).Link;
        // A pad of 12 × 1024 = 12,288 characters pushes the link past the limit, and the reason is
        // expected to contain "12,288". With no pad, renaming origin= to from= leaves the link
        // without its site.
        link = pad > 0 ? link + "&pad=" + new string('x', pad) : link.Replace("origin=", "from=");

        Assert.Null(_direct.Open(link, true, false, out var why));

        Assert.Contains(reason, why);
        Assert.Empty(_ui.Consents);
        // A refused link shows no consent and is logged once as an invalid link.
        Assert.Equal(("link", "invalid"), (_activity.Recent(1)[0].Kind, _activity.Recent(1)[0].Outcome));
    }

    [Fact]
    public async Task ASecondStartHandsItsLinkToTheRunningWalletOverThePipe()
    {
        var name = "calrizo-link-" + Guid.NewGuid().ToString("N")[..8];
        var (link, code) = _site.NewLink(Manifest());
        using var stop = new CancellationTokenSource();
        // The running wallet's side, as PipeServer has it: a "link" goes to the link handler with its click.
        var serving = Task.Run(async () =>
        {
            await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            await pipe.WaitForConnectionAsync(stop.Token);
            // The handler passes the message's url and its UserActivation on to Open as an
            // unpasted link, much as the running wallet does.
            await new FrameServer((message, _, _) =>
            {
                _direct.Open((string)message.Payload["url"], message.UserActivation, false, out _);
                return Task.FromResult<JsonNode>(new JsonObject { ["accepted"] = true });
            }, 1).ServeAsync(pipe, stop.Token);
        });

        // Send runs on a worker thread and returns true once the running side has taken the link.
        Assert.True(await Task.Run(() => LinkHandOff.Send(name, link, userActivation: true)));

        using var connection = await _site.NextAsync().WaitAsync(Wait);
        // A link handed over the pipe is treated as opened, not pasted, so Handed is false and the
        // check code is still shown.
        Assert.Equal((code, false), (_ui.Consents.Single().CheckCode, _ui.Consents.Single().Handed));
        // Cancelling ends the serving loop. The serving task itself is never awaited.
        stop.Cancel();
    }

    private static JsonObject Manifest() => new()
    {
        ["calrizo"] = "1",
        ["purpose"] = new JsonObject { ["summary"] = "Writes product texts" },
        ["skills"] = new JsonObject { ["text.generate"] = new JsonObject { ["required"] = true } },
    };

    /// <summary>
    /// Records every consent it shows, adding to the list under a lock. It answers Allow with the
    /// model's own budget, AutoDecide as set, and Tick as CheckConfirmed. Notices are shown and
    /// paid questions are refused.
    /// </summary>
    private sealed class Ui : IWalletUi
    {
        public List<ConsentModel> Consents { get; } = [];
        public bool Tick { get; set; } = true;
        public bool AutoDecide { get; set; }

        public Task<NoticeAnswer> ShowNoticeAsync(NoticeModel model, CancellationToken ct) => Task.FromResult(NoticeAnswer.Show);

        public Task<ConsentAnswer> ShowConsentAsync(ConsentModel model, CancellationToken ct)
        {
            lock (Consents) Consents.Add(model);
            return Task.FromResult(new ConsentAnswer(true, model.Budget, AutoDecide, [], CheckConfirmed: Tick));
        }

        public Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct) => Task.FromResult(PaidAnswer.Refuse);
        public void ShowInfo(InfoModel model) { }
        public IDisposable ShowPreparing(PreparingModel model) => null;
        public void QuietRequest(string origin) { }
        public void OpenSettings(string page = null) { }
    }
}
