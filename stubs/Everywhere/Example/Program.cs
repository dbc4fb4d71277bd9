// Plays the operating system for Everywhere's two jobs, against the real controllers, the wallet's
// engine and its sources: `calrizo-everywhere-example speech.wav` (16-bit mono WAV at 16 kHz). The
// dictation keys are pressed while the microphone plays the file, the words go to OpenRouter's
// Scribe and are typed into the window; text is selected and the check's key pressed, the first
// action runs on a local runtime, and the answer is copied and put in place; Esc cancels a
// dictation. The model stand-in is CALRIZO_OPENROUTER_URL's, or one started here. The wallet's home
// is a temporary folder.
using Calrizo.Stubs;
using Calrizo.Stubs.Everywhere;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Providers;
using Calrizo.Wallet.Secrets;
using Calrizo.Wallet.Settings;

const int Ctrl = 0xA2, Alt = 0xA4, Space = 0x20, K = 0x4B, Esc = 0x1B;

if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: calrizo-everywhere-example speech.wav");
    return 2;
}
using var server = Environment.GetEnvironmentVariable(OpenRouterAddress.Variable) is { Length: > 0 } ? null : new ModelServer().Start();
if (server is not null) Environment.SetEnvironmentVariable(OpenRouterAddress.Variable, server.Address.ToString());
var home = Directory.CreateTempSubdirectory("calrizo-everywhere-").FullName;
Console.WriteLine($"model stand-in {OpenRouterAddress.Root}, wallet home {home}");

// The wallet: dictation in English through Scribe (paid, with a key), the check on a local runtime.
var store = new SettingsStore(home);
store.Update(s =>
{
    s.Everywhere.DictationOn = s.Everywhere.CheckOn = true;
    s.Everywhere.DictationLanguage = "en";
    s.Everywhere.AllowPaid = s.Everywhere.PaidWithoutAsking = true;
    s.Sources.Add(new SourceSetting { Id = "local", Kind = "lmstudio", Model = "stub/chat", Endpoint = OpenRouterAddress.Root + "v1" });
});
var secrets = new SecretStore(Path.Combine(home, "secrets.json"));
secrets.Set("openrouter", "sk-or-stand-in");
using var http = new HttpClient();
using var sources = new SourceSet(store, secrets, http);
var engine = new WalletEngine(store, new ActivityLog(home), new Owner(), () => sources.All, () => sources.Text, secrets);

// The operating system's stand-ins and Everywhere as the desktop program puts it together.
var keyboard = new StandInKeyboard();
var hook = new StandInKeyboardHook(keyboard);
var clipboard = new StandInClipboard();
var window = new StandInWindow(clipboard);
keyboard.Front = window;
var microphone = new WavMicrophone(Path.GetFullPath(args[0]));
var popup = new Popup();
Func<EverywhereSettings> settings = () => store.Read(s => s.Everywhere);
var dictation = new DictationController(microphone, engine, window, new Indicator(), settings, onError: e => Console.WriteLine("error: " + e));
var check = new SelectionCheckController(new SelectionReader(clipboard, keyboard), engine, window, clipboard, window, popup, settings,
    e => Console.WriteLine("error: " + e));
using var service = new EverywhereService(store, new HotkeyMonitor(hook), dictation, check, keyboard: keyboard);
service.Start();
Console.WriteLine($"status: dictation {service.Status.Dictation.State}, check {service.Status.Check.State}");

// E1: hold the dictation keys while the clip plays, then let go.
window.Text = "Note: ";
hook.Press(Ctrl);
hook.Press(Alt);
hook.Press(Space);
hook.Release(Space);
hook.Release(Alt);
hook.Release(Ctrl);
await dictation.SettledAsync();
await Until(() => !dictation.Busy);
Console.WriteLine($"dictation: window reads \"{window.Text}\"");

// E2: select, press the check's key, run the first action, copy, replace.
clipboard.SetText("kept on the clipboard", restore: false);
window.Text = "i has send the report. Bye.";
window.Select("i has send the report.");
hook.Stroke(Ctrl, Alt, K);
await check.SettledAsync();
Console.WriteLine($"check: clipboard after the read \"{clipboard.GetText()}\"");
await check.ChooseAsync(0);
await Until(() => check.Current != CheckPhase.Working);
await check.CopyAsync();
Console.WriteLine($"check: clipboard after Copy \"{clipboard.GetText()}\"");
await check.ReplaceAsync();
Console.WriteLine($"check: window reads \"{window.Text}\"");

// Esc during a dictation: nothing is typed.
window.Text = "";
hook.Press(Ctrl);
hook.Press(Alt);
hook.Press(Space);
await dictation.SettledAsync();
Console.WriteLine($"esc: taken from the program {hook.Press(Esc)}");
hook.Release(Esc);
hook.Release(Space);
hook.Release(Alt);
hook.Release(Ctrl);
await dictation.SettledAsync();
await Until(() => !dictation.Busy);
Console.WriteLine($"esc: window reads \"{window.Text}\", recordings dropped {microphone.Cancelled}");

foreach (var entry in new ActivityLog(home).Recent(10).Reverse())
    Console.WriteLine($"activity: {entry.Skill} {entry.Outcome} via {entry.Source}");
Directory.Delete(home, true);
return 0;

static async Task Until(Func<bool> done)
{
    for (var i = 0; i < 1000 && !done(); i++) await Task.Delay(10);
}

// The notice of dictation, as lines.
sealed class Indicator : IIndicator
{
    public void Show(IndicatorKind kind, string text) => Console.WriteLine($"indicator: {kind} \"{text}\"");

    public void Hide() => Console.WriteLine("indicator: hidden");
}

// The check's screen, as lines.
sealed class Popup : ICheckPopup
{
    public void Show(CheckView view) => Console.WriteLine($"popup: {view.Phase} [{string.Join(", ", view.Actions)}]"
        + (view.Text is null ? "" : $" \"{view.Text}\"") + (view.Status is null ? "" : $" ({view.Status})"));

    public void Close() => Console.WriteLine("popup: closed");
}

// The wallet's owner at the screen: the own calls ask nobody, so any question here is a fault.
sealed class Owner : IWalletUi
{
    public Task<NoticeAnswer> ShowNoticeAsync(NoticeModel model, CancellationToken ct) => Asked(NoticeAnswer.Decline);
    public Task<ConsentAnswer> ShowConsentAsync(ConsentModel model, CancellationToken ct) => Asked(new ConsentAnswer(false, 0, false, []));
    public Task<PaidAnswer> AskPaidAsync(PaidModel model, CancellationToken ct) => Asked(PaidAnswer.Refuse);
    public void ShowInfo(InfoModel model) => Console.WriteLine("asked: info");
    public IDisposable? ShowPreparing(PreparingModel model) => null;
    public void QuietRequest(string origin) { }
    public void OpenSettings(string? page = null) { }

    private static Task<T> Asked<T>(T answer)
    {
        Console.WriteLine("asked: " + typeof(T).Name);
        return Task.FromResult(answer);
    }
}
