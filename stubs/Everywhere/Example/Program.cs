// Plays the operating system for Everywhere's two jobs, against the desktop program itself, under a
// display (Xvfb): `calrizo-everywhere-example speech.wav` (16-bit mono WAV at 16 kHz). The stand-ins
// of stubs/Everywhere are handed to the program's start (Program.Run), which builds Everywhere over
// its own store, engine and sources. The dictation keys are held while the microphone plays the
// file, the words go to OpenRouter's Scribe and are typed into the window; text is selected and the
// check's key pressed, and the program's popup is clicked: the first action (on a local runtime),
// then Copy and Replace; Esc cancels a dictation. What the program's notice and popup show is
// printed. The model stand-in is CALRIZO_OPENROUTER_URL's, or one started here; the wallet's home is
// CALRIZO_WALLET_HOME's, or a temporary folder.
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Calrizo.Stubs;
using Calrizo.Stubs.Everywhere;
using Calrizo.Wallet.Activity;
using Calrizo.Wallet.Everywhere;
using Calrizo.Wallet.Protocol;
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
var temporary = !WalletPaths.IsCustomHome;
if (temporary) Environment.SetEnvironmentVariable(WalletPaths.HomeVariable, Directory.CreateTempSubdirectory("calrizo-everywhere-").FullName);
var home = WalletPaths.Home;
Console.WriteLine($"model stand-in {OpenRouterAddress.Root}, wallet home {home}");

// The wallet as its owner set it up: dictation in English through Scribe (paid, with a key), the check on a local runtime.
new SettingsStore(home).Update(s =>
{
    s.Everywhere.DictationOn = s.Everywhere.CheckOn = true;
    s.Everywhere.DictationLanguage = "en";
    s.Everywhere.AllowPaid = s.Everywhere.PaidWithoutAsking = true;
    s.Sources.RemoveAll(x => x.Id == "local");
    s.Sources.Add(new SourceSetting { Id = "local", Kind = "lmstudio", Model = "stub/chat", Endpoint = OpenRouterAddress.Root + "v1" });
});
new SecretStore(Path.Combine(home, "secrets.dat")).Set("openrouter", "sk-or-stand-in");

// The operating system's stand-ins, handed to the program's start; the keys are played beside it.
var keyboard = new StandInKeyboard();
var hook = new StandInKeyboardHook(keyboard);
var clipboard = new StandInClipboard();
var window = new StandInWindow(clipboard);
keyboard.Front = window;
var microphone = new WavMicrophone(Path.GetFullPath(args[0]));
var play = Task.Run(PlayAsync);
Calrizo.Wallet.Desktop.Program.Run([], new EverywhereLayer(hook, keyboard, clipboard, microphone, window, window));
await play;

foreach (var entry in new ActivityLog(home).Recent(10).Reverse())
    Console.WriteLine($"activity: {entry.Skill} {entry.Outcome} via {entry.Source}");
if (temporary) Directory.Delete(home, true);
return 0;

async Task PlayAsync()
{
    try
    {
        for (var i = 0; i < 1000 && !hook.Running; i++) await Task.Delay(10);
        Console.WriteLine($"the program holds the hotkeys: {hook.Running}");

        // Hold the dictation keys while the clip plays, then let go.
        window.Text = "Note: ";
        hook.Press(Ctrl);
        hook.Press(Alt);
        hook.Press(Space);
        await Until("EverywhereIndicatorText", shown => shown is not null);
        hook.Release(Space);
        hook.Release(Alt);
        hook.Release(Ctrl);
        await Until("EverywhereIndicatorText", shown => shown is not ("Listening…" or "Writing…"));
        Console.WriteLine($"dictation: window reads \"{window.Text}\"");

        // Select, press the check's key, run the first action, copy, replace.
        clipboard.SetText("kept on the clipboard", restore: false);
        window.Text = "i has send the report. Bye.";
        window.Select("i has send the report.");
        hook.Stroke(Ctrl, Alt, K);
        await Until("CheckPopup", shown => shown is not null);
        Console.WriteLine($"check: clipboard after the read \"{clipboard.GetText()}\"");
        await Click("CheckAction-0");
        await Until("CheckAnswer", shown => shown is not null);
        // The answer stays up a moment, for whoever watches the screen.
        await Task.Delay(2000);
        await Click("CheckCopy");
        await Until("CheckStatus", shown => shown is not null);
        Console.WriteLine($"check: clipboard after Copy \"{clipboard.GetText()}\"");
        await Click("CheckReplace");
        await Until("CheckPopup", shown => shown is null);
        Console.WriteLine($"check: window reads \"{window.Text}\"");

        // Esc during a dictation: nothing is typed.
        window.Text = "";
        hook.Press(Ctrl);
        hook.Press(Alt);
        hook.Press(Space);
        await Until("EverywhereIndicatorText", shown => shown == "Listening…");
        Console.WriteLine($"esc: taken from the program {hook.Press(Esc)}");
        hook.Release(Esc);
        hook.Release(Space);
        hook.Release(Alt);
        hook.Release(Ctrl);
        await Until("EverywhereIndicatorText", shown => shown is null);
        Console.WriteLine($"esc: window reads \"{window.Text}\", recordings dropped {microphone.Cancelled}");
    }
    finally
    {
        Dispatcher.UIThread.Post(() => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown());
    }
}

// Waits up to ten seconds for what the program shows under the automation id, and prints it.
static async Task Until(string id, Func<string?, bool> wanted)
{
    var shown = await Shown(id);
    for (var i = 0; i < 1000 && !wanted(shown); i++)
    {
        await Task.Delay(10);
        shown = await Shown(id);
    }
    Console.WriteLine($"screen: {id} {(shown is null ? "not shown" : $"\"{shown}\"")}");
}

// The text the program shows under the automation id (a window's name), read on its UI thread; null when it is not up.
static Task<string?> Shown(string id) => Dispatcher.UIThread.InvokeAsync(() => Part(id) switch
{
    TextBox box => box.Text,
    TextBlock block => block.Text,
    { } part => AutomationProperties.GetName(part),
    null => null
}).GetTask();

// A click on the program's button, as the person at the screen gives it.
static Task Click(string id) => Dispatcher.UIThread.InvokeAsync(() => Part(id)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent))).GetTask();

static Control? Part(string id) => ((IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!).Windows
    .SelectMany(w => w.GetLogicalDescendants().OfType<Control>().Prepend(w))
    .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == id);
