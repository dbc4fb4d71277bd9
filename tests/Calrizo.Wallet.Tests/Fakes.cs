using System.IO.Pipes;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Host;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Tests;

// The person at the wallet's windows, with scripted answers.
internal sealed class Person : IWalletUi
{
    public List<string> Asked { get; } = [];
    public bool HoldNotice { get; set; }
    public PaidAnswer Paid { get; set; } = PaidAnswer.Once;
    public decimal? Raise { get; set; }
    public List<RaiseChoice> Raised { get; } = [];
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
        // The models the panel ticks, as the window hands them back untouched.
        return Task.FromResult(new ConsentAnswer(true, model.Budget, false, [], model.Rows.Where(r => r.Models != null)
            .ToDictionary(r => r.Skill, r => (IReadOnlyList<string>)r.Models!.Choices.Where(c => c.Checked).Select(c => c.Key).ToList())));
    }

    public Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct)
    {
        Asked.Add("paid");
        return Task.FromResult(Paid);
    }

    public Task<decimal?> AskRaiseAsync(RaiseModel model, CancellationToken ct)
    {
        Asked.Add("raise");
        Raised.AddRange(model.Raises);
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

// A text source that answers with its name and the prompt, or with Answer when that is set.
internal class FakeText(string id, bool paid, string name = null) : ITextSource
{
    public string Answer { get; init; }
    public bool Fails { get; set; }
    public int Calls { get; protected set; }
    public string Id => id;
    public string Name => name ?? id.Split(':')[0];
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
        return Task.FromResult(new TextAnswer(Answer ?? Name + ": " + request.Messages[^1].Content, paid ? 0.01m : 0m, 5, 2));
    }
}

// An agent's program on this computer, answering as FakeText does.
internal sealed class FakeAgent(string id = "agent:helper") : FakeText(id, false), IAgentTextSource
{
    public string Program => "Claude Code";
}

// The wallet's pipe as the test names it, or none at all.
internal sealed class Connector(string pipe) : IWalletConnector
{
    public int Asked;

    public async Task<Stream> ConnectAsync(bool startIfNeeded, CancellationToken ct)
    {
        Interlocked.Increment(ref Asked);
        if (pipe is null) return null;
        var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await client.ConnectAsync(5000, ct);
        return client;
    }
}

// A key item held in memory, in place of a keyring or a key file.
internal sealed class MemoryKey : ISecretKeyItem
{
    public byte[] Value;
    public byte[] Get() => Value;
    public void Set(byte[] value) => Value = value.ToArray();
}
