namespace Calrizo.Wallet.Everywhere;

// What Everywhere needs of the operating system. Windows has them; elsewhere the wallet runs
// without Everywhere, and the tests use the stand-ins in stubs/Everywhere.

/// <summary>A system-wide keyboard hook: every key going down or up, in any program.</summary>
public interface IKeyboardHook : IDisposable
{
    /// <summary>Starts calling the handler on the hook's own thread; the handler returns true to keep the key from the focused program.</summary>
    void Start(Func<KeyEvent, bool> handler);

    void Stop();
}

/// <summary>The keyboard as seen by other programs: what is held, and keys sent to the focused program.</summary>
public interface IKeyboard
{
    bool IsDown(int virtualKey);

    /// <summary>Sends a key-up for a key that is held.</summary>
    void KeyUp(int virtualKey);

    /// <summary>Presses the modifiers and the key, and lets them go in reverse order.</summary>
    /// <exception cref="KeyboardException">The keys could not be sent.</exception>
    void Chord(HotkeyModifiers modifiers, int virtualKey);

    /// <summary>Sends a harmless key, so letting go of Alt does not open the menu bar of the program in front.</summary>
    void MaskMenuKey();
}

/// <summary>The system clipboard, shared with every program.</summary>
/// <remarks>Each member throws <see cref="ClipboardException"/> when the clipboard cannot be opened.</remarks>
public interface IClipboard
{
    /// <summary>Goes up with every change of the clipboard's contents, by any program.</summary>
    long SequenceNumber { get; }

    ClipboardSnapshot Save();

    void Restore(ClipboardSnapshot snapshot);

    /// <summary>The text on the clipboard; throws when it holds no text.</summary>
    string GetText();

    /// <summary>
    /// Puts text on the clipboard. With restore the text is there only for a paste, after which the
    /// caller puts the saved contents back, so it is kept out of the clipboard's history.
    /// </summary>
    void SetText(string text, bool restore);
}

/// <summary>The default microphone, recording mono at 16 kHz.</summary>
public interface IMicrophone
{
    /// <summary>A recording that broke off on its own; the message says why.</summary>
    event Action<string>? Failed;

    /// <summary>Starts recording, for at most the given seconds.</summary>
    /// <exception cref="MicrophoneException">There is no microphone, or it may not be used.</exception>
    void Start(int maxSeconds);

    /// <summary>Ends the recording and gives its samples, from -1 to 1 at 16000 a second.</summary>
    /// <exception cref="MicrophoneException">The recording could not be finished.</exception>
    float[] Stop();

    /// <summary>Ends the recording and drops what it heard.</summary>
    void Cancel();
}

/// <summary>The program window the user works in.</summary>
public interface ITargetWindow
{
    /// <summary>The window at the front now, or null when there is none.</summary>
    TargetWindow? Capture();

    /// <summary>Brings the window back to the front; false when it is gone or would not take the focus.</summary>
    Task<bool> RestoreAsync(TargetWindow target, CancellationToken ct);
}

/// <summary>Types text where the cursor is, in the program in front.</summary>
public interface ITextInserter
{
    /// <exception cref="InsertException">Nothing has the focus, or the text could not be typed.</exception>
    Task InsertAsync(string text, CancellationToken ct);
}

/// <summary>Asks the system whether another program already holds a hotkey.</summary>
public interface IHotkeyProbe
{
    /// <summary>Null when the system cannot tell.</summary>
    HotkeyProbeResult? Probe(Hotkey hotkey);
}

/// <summary>The check's own screen.</summary>
public interface ICheckPopup
{
    /// <summary>Shows the screen, or redraws it when it is up.</summary>
    void Show(CheckView view);

    void Close();
}

/// <summary>Reads the text selected in the program in front.</summary>
public interface ISelectionReader
{
    /// <summary>The selected text, or null when nothing is selected.</summary>
    /// <exception cref="SelectionException">The selection could not be read.</exception>
    Task<string?> ReadAsync(TargetWindow? target, CancellationToken ct);
}

/// <summary>The small notice that tells what dictation is doing.</summary>
public interface IIndicator
{
    void Show(IndicatorKind kind, string text);

    void Hide();
}

/// <summary>
/// The operating system's side of Everywhere, handed to the desktop program's start by a host that
/// has one (stubs/Everywhere stands in for it); without it the program runs without Everywhere.
/// </summary>
public sealed record EverywhereLayer(IKeyboardHook Hook, IKeyboard Keyboard, IClipboard Clipboard, IMicrophone Microphone,
    ITargetWindow Windows, ITextInserter Inserter, IHotkeyProbe? Probe = null);
