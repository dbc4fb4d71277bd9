/*
 * Runs the desktop wallet's Everywhere features end to end. Each test writes settings into
 * WalletPaths.Home, then builds WalletServices over an EverywhereLayer made of the StandIn
 * keyboard hook, keyboard, clipboard, window and a microphone that plays a WAV file. It starts
 * this on Avalonia's headless UI thread. Keys go in through the hook; the tests read what the
 * indicator and the check popup show by automation id and click their buttons the same way. Run
 * collects those windows as they open, and whatever the outcome it disposes the services, closes
 * the windows and deletes the settings file.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Calrizo.Stubs;
using Calrizo.Stubs.Everywhere;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Desktop;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Settings;
using Xunit;

namespace Calrizo.Wallet.Tests;

// Everywhere as the desktop program builds it (WalletServices over an operating-system layer), on
// Avalonia's headless platform, through the stand-ins of the operating system (stubs/Everywhere): the
// keys go in through the keyboard hook, the microphone plays a WAV file, the window in front copies and
// takes text, and the program's own notice and popup show the rest and take the clicks. The model
// calls are the wallet engine's own, through its sources on the model stand-in. The program keeps its
// settings in the test process's home, so these tests never run beside DesktopJobsTests.
[Collection("the test process's home")]
public class EverywhereTests
{
    private const int Ctrl = 0xA2, Alt = 0xA4, Space = 0x20, K = 0x4B, Esc = 0x1B, C = 0x43;

    /// <summary>
    /// Started once for the whole class and shared by every test; its Address is the base of both
    /// sources' endpoints in Start.
    /// </summary>
    private static readonly ModelServer Stub = new ModelServer().Start();

    private readonly StandInKeyboard _keyboard = new();
    private readonly StandInKeyboardHook _hook;
    private readonly StandInClipboard _clipboard = new();
    private readonly List<Window> _screens = [];
    /// <summary>
    /// _window, _microphone and _services stay null until Start runs, which is why Run's cleanup
    /// reaches _services through ?..
    /// </summary>
    private StandInWindow _window;
    private WavMicrophone _microphone;
    private WalletServices _services;

    /// <summary>
    /// The hook is built over the same keyboard whose Front window and Chords the tests read.
    /// </summary>
    public EverywhereTests() => _hook = new StandInKeyboardHook(_keyboard);

    // On the headless UI thread, keeping the notices and popups the job opens; the program is closed
    // after it and its settings dropped.
    private Task Run(Func<Task> job) => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(EverywhereTests).Assembly).Dispatch(async () =>
    {
        // The class handler sees every Window opened while the job runs; the using detaches it
        // after the job, so later tests' windows are not collected into this list.
        using var opened = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) =>
        {
            // Only the dictation indicator and the check popup are kept, so Shown and Click search
            // just those windows.
            if (AutomationProperties.GetAutomationId(window) is "EverywhereIndicator" or "CheckPopup") _screens.Add(window);
        });
        // The finally runs on a failed assertion too, so a failing test still releases the
        // program, its windows and the settings file.
        try { await job(); }
        finally
        {
            _services?.Dispose();
            foreach (var screen in _screens) screen.Close();
            // Start deletes this file as well, so every test both begins and ends without a
            // settings file in the shared home.
            File.Delete(Path.Combine(WalletPaths.Home, SettingsStore.FileName));
        }
        // The lambda returns a value only so that Dispatch runs it with a result; the value itself
        // is not used.
        return true;
    }, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(60));

    // The program's start with the stand-ins as its operating system, after its owner chose the settings.
    private void Start(double seconds = 1, string mode = "hold", float loudness = 0.5f, bool terminal = false, string dictationKey = "Ctrl+Alt+Space",
        string checkKey = "Ctrl+Alt+K", IHotkeyProbe probe = null, string asr = null)
    {
        // Deleted first, so settings left by an earlier run do not mix with the ones written here.
        File.Delete(Path.Combine(WalletPaths.Home, SettingsStore.FileName));
        new SettingsStore(WalletPaths.Home).Update(s =>
        {
            // Both features are switched on, so both hotkeys get bound when the services start.
            s.Everywhere.DictationOn = s.Everywhere.CheckOn = true;
            s.Everywhere.DictationMode = mode;
            s.Everywhere.DictationLanguage = "en";
            (s.Everywhere.DictationHotkey, s.Everywhere.CheckHotkey) = (dictationKey, checkKey);
            // A runtime on this computer that writes and one that listens, both on the model stand-in.
            s.Sources.Add(new SourceSetting { Id = "chat", Kind = "lmstudio", Model = "stub/chat", Endpoint = Stub.Address + "v1" });
            // The asr parameter lets a test point the listening source somewhere else, such as the
            // silent listener in the Esc test.
            s.Sources.Add(new SourceSetting { Id = "asr", Kind = "lmstudio", Model = "stub/asr", Endpoint = asr ?? Stub.Address + "v1", Skills = ["audio.transcribe"] });
        });
        var wav = Path.Combine(WalletPaths.Home, "speech.wav");
        // Writes (int)(seconds × SampleRate) samples of a sine at the given amplitude, so loudness
        // 0 gives silence; for 1.5 s the dictation test expects the model server to report 24000
        // samples.
        File.WriteAllBytes(wav, Wav.Encode(Enumerable.Range(0, (int)(seconds * Wav.SampleRate)).Select(i => MathF.Sin(i / 9f) * loudness).ToArray(), Wav.SampleRate));
        _microphone = new WavMicrophone(wav);
        _window = new StandInWindow(_clipboard, isTerminal: terminal);
        // Setting Front makes this window the focused program, the one that receives typed text
        // and the copy chord.
        _keyboard.Front = _window;
        // The window fills two slots of the layer; probe is passed as given and is only non-null
        // in the hotkey test.
        _services = new WalletServices(() => { }, new EverywhereLayer(_hook, _keyboard, _clipboard, _microphone, _window, _window, probe));
        _services.Start(Application.Current!);
    }

    [Theory]
    [InlineData("hold")]
    [InlineData("toggle")]
    public Task DictationTypesWhatWasSaidWhereTheCursorIs(string mode) => Run(async () =>
    {
        Start(1.5, mode);
        _window.Text = "Dear Ann, ";

        // Press reports whether the hook kept the key: Ctrl alone goes on to the focused program,
        // while the Space that completes the dictation chord is held back.
        Assert.False(_hook.Press(Ctrl));
        _hook.Press(Alt);
        Assert.True(_hook.Press(Space));
        await UntilAsync(() => Shown("EverywhereIndicatorText") == "Listening…");
        // In toggle mode, releasing the keys leaves the recording running, and only a second press
        // of the chord ends it.
        if (mode == "toggle")
        {
            ReleaseAll();
            // The short wait gives the program time to stop if it wrongly did, so the next
            // assertion proves listening went on after the release.
            await Task.Delay(100);
            Assert.Equal("Listening…", Shown("EverywhereIndicatorText"));
            _hook.Press(Ctrl);
            _hook.Press(Alt);
            _hook.Press(Space);
        }
        ReleaseAll();
        // The indicator disappearing marks the end of the run, after the text was typed.
        await UntilAsync(() => Shown("EverywhereIndicatorText") is null);

        // The transcript is added after the window's existing text, where the cursor was.
        Assert.Equal("Dear Ann, heard 24000 samples (1.50 s)", _window.Text);
    });

    [Theory]
    [InlineData(0.2, 0.5f, "Too short. Keep the keys down while you speak.")]
    [InlineData(1.0, 0f, "Heard nothing. Speak closer to the microphone and try again.")]
    [InlineData(1.0, 0.5f, "None of your speech models is set up for en. Add one in My models, or set the language to automatic on the Everywhere page.")]
    public Task DictationThatGivesNoTextSaysWhy(double seconds, float loudness, string message) => Run(async () =>
    {
        Start(seconds, loudness: loudness);
        // The wallet has its listening runtime turned off.
        if (message.StartsWith("None")) _services.Store.Update(s => s.Sources.Single(x => x.Model == "stub/asr").Enabled = false);

        // Stroke presses and releases the whole chord, so dictation records for as long as the WAV
        // file lasts.
        _hook.Stroke(Ctrl, Alt, Space);
        // Waits past the two progress texts until the indicator shows its closing message.
        await UntilAsync(() => Shown("EverywhereIndicatorText") is { } shown && shown != "Listening…" && shown != "Writing…");

        Assert.Equal(message, Shown("EverywhereIndicatorText"));
        // Nothing is typed when dictation gives no text.
        Assert.Equal("", _window.Text);
    });

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public Task EscCancelsTheRecordingOrTheWriting(bool writing) => Run(async () =>
    {
        // The listening runtime takes the call and never answers.
        using var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Port 0 lets the operating system pick a free port; the listener accepts the connection
        // but never answers, so writing hangs and Esc has something to cancel.
        Start(asr: $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/v1");
        _hook.Press(Ctrl);
        _hook.Press(Alt);
        _hook.Press(Space);
        // Releasing the keys ends recording and starts writing, so only the writing case reaches
        // "Writing…".
        if (writing) ReleaseAll();
        await UntilAsync(() => Shown("EverywhereIndicatorText") == (writing ? "Writing…" : "Listening…"));

        // While a recording or a writing runs, the hook keeps Esc for itself.
        Assert.True(_hook.Press(Esc));
        _hook.Release(Esc);
        ReleaseAll();
        await UntilAsync(() => Shown("EverywhereIndicatorText") is null);

        Assert.Equal("", _window.Text);
        // The microphone counts a cancel only when Esc came while it was still recording; in the
        // writing case recording had already ended.
        Assert.Equal(writing ? 0 : 1, _microphone.Cancelled);
        // Once nothing runs, Esc is the focused program's again.
        await UntilAsync(() => !_hook.Press(Esc));
    });

    [Fact]
    public Task TheCheckReadsTheSelectionRunsTheActionThenCopiesAndReplaces() => Run(async () =>
    {
        Start();
        // A non-text item on the clipboard lets the test check that the clipboard is put back
        // after the check copies the selection.
        _clipboard.SetOther(2, [1, 2, 3]);
        var kept = _clipboard.Save().Items;
        _window.Text = "i has a apple. Bye.";
        _window.Select("i has a apple.");

        _hook.Stroke(Ctrl, Alt, K);
        // The second action button appearing means the popup is up with both actions.
        await UntilAsync(() => Shown("CheckAction-1") is not null);

        Assert.Equal(("Correct", "Clarify", null), (Shown("CheckAction-0"), Shown("CheckAction-1"), Shown("CheckAnswer")));
        // The only chord the program sent was Ctrl+C, to copy the selection out of the front
        // window.
        Assert.Equal(new Hotkey(HotkeyModifiers.Ctrl, C), Assert.Single(_keyboard.Chords));
        // After copying, the clipboard again holds the items it held before the check.
        Assert.Equal(kept, _clipboard.Save().Items);

        Click("CheckAction-1");
        await UntilAsync(() => Shown("CheckAnswer") is not null);
        // The model server's chat answer echoes the selected text, and the popup names the action
        // that was clicked.
        Assert.Equal(("Check: Clarify", "echo: i has a apple.", "Replace the selection"), (Shown("CheckPopup"), Shown("CheckAnswer"), Shown("CheckReplace")));

        Click("CheckCopy");
        await UntilAsync(() => Shown("CheckStatus") is not null);
        // Copy puts the answer on the clipboard and reports it in the status line.
        Assert.Equal(("echo: i has a apple.", "Copied"), (_clipboard.GetText(), Shown("CheckStatus")));

        Click("CheckReplace");
        await UntilAsync(() => Shown("CheckPopup") is null);
        // Replace swaps only the selected part, leaving " Bye." in place, and closes the popup.
        Assert.Equal("echo: i has a apple. Bye.", _window.Text);
    });

    [Theory]
    [InlineData("nothing selected", "Nothing is selected. Select some text, then press the keys again.")]
    [InlineData("terminal", "The check does not copy from a terminal: Ctrl+C there would stop the program running in it. Copy the text yourself and use it in another window.")]
    [InlineData("no text model", "No text model is set up. Add one in My models.")]
    [InlineData("limit reached", "The wallet reached today's limit for Everywhere (see Limits).")]
    [InlineData("window closed", "The program you selected the text in is gone, or would not take the focus. Use Copy instead.")]
    public Task TheCheckSaysWhatWentWrong(string situation, string message) => Run(async () =>
    {
        Start(terminal: situation == "terminal");
        _window.Text = "some text";
        if (situation != "nothing selected") _window.Select("some");
        if (situation == "no text model") _services.Store.Update(s => s.Sources.Single(x => x.Model == "stub/chat").Enabled = false);
        // A per-day call limit of zero makes the first action run into the limit.
        if (situation == "limit reached") _services.Store.Update(s => s.Limits.SiteCallsPerDay = 0);

        _hook.Stroke(Ctrl, Alt, K);
        // Depending on the situation, the popup either offers actions or shows its message at
        // once.
        await UntilAsync(() => (Shown("CheckAction-0") ?? Shown("CheckMessage")) is not null);
        // These three situations show their outcome only after an action runs.
        if (situation is "no text model" or "limit reached" or "window closed")
        {
            Click("CheckAction-0");
            await UntilAsync(() => (Shown("CheckAnswer") ?? Shown("CheckMessage")) is not null);
        }
        if (situation == "window closed")
        {
            // The window is closed after the answer arrived, so Replace has nowhere to put it.
            _window.Open = false;
            Click("CheckReplace");
            await UntilAsync(() => Shown("CheckStatus") is not null);
        }

        Assert.Equal(message, Shown("CheckStatus") ?? Shown("CheckMessage"));
        // Only the window-closed case got as far as an answer.
        Assert.Equal(situation == "window closed", Shown("CheckAnswer") is not null);
        // In every situation the window's text is left untouched.
        Assert.Equal("some text", _window.Text);
        Assert.False(_window.Interrupted);
    });

    [Theory]
    [InlineData("Ctrl+Alt+Space", "Ctrl+Alt+Space", null,
        "Ctrl+Alt+Space is already the hotkey of the check of selected text. Each needs its own.",
        "Ctrl+Alt+Space is already the hotkey of dictation. Each needs its own.")]
    [InlineData("", "Ctrl+Alt+K", null, "The hotkey is empty. Write it like Ctrl+Alt+Space.", null)]
    [InlineData("Ctrl+C", "Ctrl+Alt+K", null,
        "Ctrl+C is a shortcut that Windows and most programs use (copy, paste, close and the like). Choose another combination.", null)]
    [InlineData("Ctrl+Alt+Space", "Ctrl+Alt+K", "Ctrl+Alt+K", null,
        "Ctrl+Alt+K is already used by another program, so the wallet would fight with it. Choose another combination for the check, or change the hotkey in that program. (Windows said: hotkey already registered)")]
    public Task AHotkeyThatCannotBeBoundIsAProblemInTheStatus(string dictationKey, string checkKey, string taken, string dictation, string check) => Run(() =>
    {
        // OtherProgram reports only the hotkey named by taken as held by another program.
        Start(dictationKey: dictationKey, checkKey: checkKey, probe: new OtherProgram(taken));

        // A null problem stands for a feature that is on.
        FeatureStatus Expected(string problem) => problem is null ? new(FeatureState.On) : new(FeatureState.Problem, problem);
        Assert.Equal(new EverywhereStatus(Expected(dictation), Expected(check)), _services.Everywhere.Status);
        // The hook runs while at least one of the two hotkeys is bound; it stops only when both
        // have a problem.
        Assert.Equal(dictation is null || check is null, _hook.Running);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Releases the chord's keys in the reverse of the order they were pressed.
    /// </summary>
    private void ReleaseAll()
    {
        _hook.Release(Space);
        _hook.Release(Alt);
        _hook.Release(Ctrl);
    }

    // What the program's notice or popup that is up shows under the automation id: a text, or a window's or button's name.
    private string Shown(string id) => _screens.Where(s => s.IsVisible).SelectMany(s => s.GetLogicalDescendants().OfType<Control>().Prepend(s))
        .LastOrDefault(c => AutomationProperties.GetAutomationId(c) == id) switch
    {
        TextBox box => box.Text,
        TextBlock block => block.Text,
        { } part => AutomationProperties.GetName(part),
        null => null
    };

    /// <summary>
    /// Single throws unless exactly one visible button has the id; raising ClickEvent runs the
    /// button's click handlers as a real click would.
    /// </summary>
    private void Click(string id) => _screens.Where(s => s.IsVisible).SelectMany(s => s.GetLogicalDescendants().OfType<Button>())
        .Single(b => AutomationProperties.GetAutomationId(b) == id).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Polls every 10 ms for at most 500 rounds, about five seconds, then asserts once more so a
    /// timeout fails with the condition still false.
    /// </summary>
    private static async Task UntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(10);
        Assert.True(done());
    }

    // Another program holds the named hotkey.
    private sealed class OtherProgram(string taken) : IHotkeyProbe
    {
        /// <summary>
        /// The hotkey is free unless its text equals taken; with taken null every hotkey is free,
        /// and the reason text is only read when it is taken.
        /// </summary>
        public HotkeyProbeResult Probe(Hotkey hotkey) => new(hotkey.ToString() != taken, "hotkey already registered");
    }
}
