using Calrizo.Stubs;
using Calrizo.Stubs.Everywhere;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;
using Xunit;

namespace Calrizo.Wallet.Tests;

// Everywhere through the stand-ins of the operating system (stubs/Everywhere): the keys go in through
// the keyboard hook, the microphone plays a WAV file, the window in front copies and takes text. The
// model calls are the wallet engine's own, through its sources on the model stand-in.
public class EverywhereTests : IDisposable
{
    private const int Ctrl = 0xA2, Alt = 0xA4, Space = 0x20, K = 0x4B, Esc = 0x1B, C = 0x43;

    private static readonly ModelServer Stub = new ModelServer().Start();
    private static readonly HttpClient Http = new();

    private readonly string _home = Directory.CreateTempSubdirectory("calrizo-everywhere-").FullName;
    private readonly SettingsStore _store;
    private readonly StandInKeyboard _keyboard = new();
    private readonly StandInKeyboardHook _hook;
    private readonly StandInClipboard _clipboard = new();
    private StandInWindow _window;
    private WavMicrophone _microphone;
    private readonly Own _own = new();
    private SourceSet _sources;
    private readonly Indicator _indicator = new();
    private readonly Popup _popup = new();
    private readonly List<Exception> _errors = [];
    private DictationController _dictation;
    private SelectionCheckController _check;
    private EverywhereService _service;

    public EverywhereTests()
    {
        _store = new SettingsStore(_home);
        _hook = new StandInKeyboardHook(_keyboard);
    }

    public void Dispose()
    {
        _service?.Dispose();
        _sources?.Dispose();
        Directory.Delete(_home, true);
        Assert.Empty(_errors);
    }

    // The wallet's Everywhere as the desktop program puts it together, over the stand-ins.
    private void Start(double seconds = 1, string mode = "hold", bool terminal = false, string dictationKey = "Ctrl+Alt+Space",
        string checkKey = "Ctrl+Alt+K", IHotkeyProbe probe = null)
    {
        _store.Update(s =>
        {
            s.Everywhere.DictationOn = s.Everywhere.CheckOn = true;
            s.Everywhere.DictationMode = mode;
            s.Everywhere.DictationLanguage = "en";
            (s.Everywhere.DictationHotkey, s.Everywhere.CheckHotkey) = (dictationKey, checkKey);
            // A runtime on this computer that writes and one that listens, both on the model stand-in.
            s.Sources.Add(new SourceSetting { Id = "chat", Kind = "lmstudio", Model = "stub/chat", Endpoint = Stub.Address + "v1" });
            s.Sources.Add(new SourceSetting { Id = "asr", Kind = "lmstudio", Model = "stub/asr", Endpoint = Stub.Address + "v1", Skills = ["audio.transcribe"] });
        });
        _sources = new SourceSet(_store, new SecretStore(Path.Combine(_home, "secrets.json")), Http);
        var engine = new WalletEngine(_store, new ActivityLog(_home), null, () => _sources.All, () => _sources.Text);
        (_own.Speech, _own.Text) = (engine.TranscribeAsync, engine.GenerateAsync);
        var wav = Path.Combine(_home, "speech.wav");
        File.WriteAllBytes(wav, Wav.Encode(Enumerable.Range(0, (int)(seconds * Wav.SampleRate)).Select(i => MathF.Sin(i / 9f) / 2).ToArray(), Wav.SampleRate));
        _microphone = new WavMicrophone(wav);
        _window = new StandInWindow(_clipboard, isTerminal: terminal);
        _keyboard.Front = _window;
        Func<EverywhereSettings> settings = () => _store.Read(s => s.Everywhere);
        _dictation = new DictationController(_microphone, _own, _window, _indicator, settings, onError: _errors.Add);
        var reader = new SelectionReader(_clipboard, _keyboard, new SelectionOptions { CopyWait = TimeSpan.FromMilliseconds(100) });
        _check = new SelectionCheckController(reader, _own, _window, _clipboard, _window, _popup, settings, _errors.Add);
        _service = new EverywhereService(_store, new HotkeyMonitor(_hook), _dictation, _check, probe, _keyboard);
        _service.Start();
    }

    [Theory]
    [InlineData("hold")]
    [InlineData("toggle")]
    public async Task DictationTypesWhatWasSaidWhereTheCursorIs(string mode)
    {
        Start(1.5, mode);
        _window.Text = "Dear Ann, ";

        Assert.False(_hook.Press(Ctrl));
        _hook.Press(Alt);
        Assert.True(_hook.Press(Space));
        await _dictation.SettledAsync();
        Assert.Equal(DictationController.Phase.Listening, _dictation.Current);
        if (mode == "toggle")
        {
            ReleaseAll();
            await _dictation.SettledAsync();
            Assert.Equal(DictationController.Phase.Listening, _dictation.Current);
            _hook.Press(Ctrl);
            _hook.Press(Alt);
            _hook.Press(Space);
        }
        ReleaseAll();
        await IdleAsync();

        Assert.Equal("Dear Ann, heard 24000 samples (1.50 s)", _window.Text);
        Assert.Equal(new IndicatorKind?[] { IndicatorKind.Listening, IndicatorKind.Writing, null }, _indicator.Shown.Select(s => s.Kind));
    }

    [Theory]
    [InlineData(0.2, "words", IndicatorKind.Notice, "Too short. Keep the keys down while you speak.")]
    [InlineData(1.0, " \n", IndicatorKind.Notice, "Heard nothing. Speak closer to the microphone and try again.")]
    [InlineData(1.0, null, IndicatorKind.Error, "None of your speech models is set up for en. Add one in My models, or set the language to automatic on the Everywhere page.")]
    public async Task DictationThatGivesNoTextSaysWhy(double seconds, string answer, IndicatorKind kind, string message)
    {
        Start(seconds);
        // Without an answer of its own, the wallet has its listening runtime turned off.
        if (answer is null) _store.Update(s => s.Sources.Single(x => x.Model == "stub/asr").Enabled = false);
        else _own.Speech = (_, _, _) => Task.FromResult(OwnResult.Success(answer));

        _hook.Stroke(Ctrl, Alt, Space);
        await IdleAsync();

        Assert.Equal(((IndicatorKind?)kind, message), _indicator.Shown[^1]);
        Assert.Equal("", _window.Text);
        Assert.Equal(seconds >= 0.3 ? 1 : 0, _own.Heard);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task EscCancelsTheRecordingOrTheWriting(bool writing)
    {
        Start();
        _own.Speech = async (_, _, ct) =>
        {
            await Task.Delay(Timeout.Infinite, ct);
            return OwnResult.Success("too late");
        };
        _hook.Press(Ctrl);
        _hook.Press(Alt);
        _hook.Press(Space);
        if (writing) ReleaseAll();
        await _dictation.SettledAsync();

        Assert.True(_hook.Press(Esc));
        _hook.Release(Esc);
        ReleaseAll();
        await IdleAsync();

        Assert.Equal("", _window.Text);
        Assert.Equal(writing ? 1 : 0, _own.Heard);
        Assert.Equal(writing ? 0 : 1, _microphone.Cancelled);
        Assert.Null(_indicator.Shown[^1].Kind);
        // Once nothing runs, Esc is the focused program's again.
        Assert.False(_hook.Press(Esc));
    }

    [Fact]
    public async Task TheCheckReadsTheSelectionRunsTheActionThenCopiesAndReplaces()
    {
        Start();
        _clipboard.SetOther(2, [1, 2, 3]);
        var kept = _clipboard.Save().Items;
        _window.Text = "i has a apple. Bye.";
        _window.Select("i has a apple.");

        _hook.Stroke(Ctrl, Alt, K);
        await _check.SettledAsync();

        Assert.Equal((CheckPhase.None, null, false), (_popup.Last.Phase, _popup.Last.Text, _popup.Last.CanReplace));
        Assert.Equal(new[] { "Correct", "Clarify" }, _popup.Last.Actions);
        Assert.Equal(new Hotkey(HotkeyModifiers.Ctrl, C), Assert.Single(_keyboard.Chords));
        Assert.Equal(kept, _clipboard.Save().Items);

        await _check.ChooseAsync(1);
        await UntilAsync(() => _check.Current == CheckPhase.Answer);
        var chat = Assert.Single(_own.Chats);
        Assert.StartsWith("Rewrite the text so that it reads clearly", chat[0].Content);
        Assert.Equal(new ChatMessage("user", "i has a apple."), chat[1]);
        Assert.Equal(("echo: i has a apple.", true, "Clarify"), (_popup.Last.Text, _popup.Last.CanReplace, _popup.Last.Running));

        await _check.CopyAsync();
        Assert.Equal(("echo: i has a apple.", "Copied"), (_clipboard.GetText(), _popup.Last.Status));

        await _check.ReplaceAsync();
        Assert.Equal("echo: i has a apple. Bye.", _window.Text);
        Assert.Null(_check.Current);
        Assert.Equal(1, _popup.Closed);
    }

    [Theory]
    [InlineData("nothing selected", "Nothing is selected. Select some text, then press the keys again.")]
    [InlineData("terminal", "The check does not copy from a terminal: Ctrl+C there would stop the program running in it. Copy the text yourself and use it in another window.")]
    [InlineData("no text model", "No text model is set up. Add one in My models.")]
    [InlineData("limit reached", "The wallet reached today's limit for Everywhere (see Limits).")]
    [InlineData("window closed", "The program you selected the text in is gone, or would not take the focus. Use Copy instead.")]
    public async Task TheCheckSaysWhatWentWrong(string situation, string message)
    {
        Start(terminal: situation == "terminal");
        _window.Text = "some text";
        if (situation != "nothing selected") _window.Select("some");
        if (situation == "no text model") _store.Update(s => s.Sources.Single(x => x.Model == "stub/chat").Enabled = false);
        if (situation == "limit reached") _store.Update(s => s.Limits.SiteCallsPerDay = 0);

        _hook.Stroke(Ctrl, Alt, K);
        await _check.SettledAsync();
        if (situation is "no text model" or "limit reached" or "window closed")
        {
            await _check.ChooseAsync(0);
            await UntilAsync(() => _check.Current != CheckPhase.Working);
        }
        if (situation == "window closed")
        {
            _window.Open = false;
            await _check.ReplaceAsync();
        }

        Assert.Equal(message, _popup.Last.Status ?? _popup.Last.Text);
        Assert.Equal(situation == "window closed" ? CheckPhase.Answer : CheckPhase.Message, _check.Current);
        Assert.Equal("some text", _window.Text);
        Assert.False(_window.Interrupted);
    }

    [Theory]
    [InlineData("Ctrl+Alt+Space", "Ctrl+Alt+Space", null,
        "Ctrl+Alt+Space is already the hotkey of the check of selected text. Each needs its own.",
        "Ctrl+Alt+Space is already the hotkey of dictation. Each needs its own.")]
    [InlineData("", "Ctrl+Alt+K", null, "The hotkey is empty. Write it like Ctrl+Alt+Space.", null)]
    [InlineData("Ctrl+C", "Ctrl+Alt+K", null,
        "Ctrl+C is a shortcut that Windows and most programs use (copy, paste, close and the like). Choose another combination.", null)]
    [InlineData("Ctrl+Alt+Space", "Ctrl+Alt+K", "Ctrl+Alt+K", null,
        "Ctrl+Alt+K is already used by another program, so the wallet would fight with it. Choose another combination for the check, or change the hotkey in that program. (Windows said: hotkey already registered)")]
    public void AHotkeyThatCannotBeBoundIsAProblemInTheStatus(string dictationKey, string checkKey, string taken, string dictation, string check)
    {
        Start(dictationKey: dictationKey, checkKey: checkKey, probe: new OtherProgram(taken));

        FeatureStatus Expected(string problem) => problem is null ? new(FeatureState.On) : new(FeatureState.Problem, problem);
        Assert.Equal(new EverywhereStatus(Expected(dictation), Expected(check)), _service.Status);
        Assert.Equal(dictation is null || check is null, _hook.Running);
    }

    private void ReleaseAll()
    {
        _hook.Release(Space);
        _hook.Release(Alt);
        _hook.Release(Ctrl);
    }

    private async Task IdleAsync()
    {
        await _dictation.SettledAsync();
        await UntilAsync(() => !_dictation.Busy);
    }

    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    // The wallet engine's own calls, counted; a test may put another answer in their place.
    private sealed class Own : IOwnCalls
    {
        public Func<float[], string, CancellationToken, Task<OwnResult>> Speech;
        public Func<IReadOnlyList<ChatMessage>, CancellationToken, Task<OwnResult>> Text;
        public int Heard;
        public readonly List<IReadOnlyList<ChatMessage>> Chats = [];

        public Task<OwnResult> TranscribeAsync(float[] samples, string language, CancellationToken ct)
        {
            Interlocked.Increment(ref Heard);
            return Speech(samples, language, ct);
        }

        public Task<OwnResult> GenerateAsync(IReadOnlyList<ChatMessage> messages, CancellationToken ct)
        {
            lock (Chats) Chats.Add(messages);
            return Text(messages, ct);
        }
    }

    // A hide is kept as a null kind.
    private sealed class Indicator : IIndicator
    {
        public readonly List<(IndicatorKind? Kind, string Text)> Shown = [];

        public void Show(IndicatorKind kind, string text)
        {
            lock (Shown) Shown.Add((kind, text));
        }

        public void Hide()
        {
            lock (Shown) Shown.Add((null, null));
        }
    }

    // Another program holds the named hotkey.
    private sealed class OtherProgram(string taken) : IHotkeyProbe
    {
        public HotkeyProbeResult Probe(Hotkey hotkey) => new(hotkey.ToString() != taken, "hotkey already registered");
    }

    private sealed class Popup : ICheckPopup
    {
        public CheckView Last;
        public int Closed;

        public void Show(CheckView view) => Last = view;

        public void Close() => Closed++;
    }
}
