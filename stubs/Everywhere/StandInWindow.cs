// Stands in for a program window on Windows (GetForegroundWindow, SetForegroundWindow) and for
// typing into it (the text inserter's SendInput): a text field with a selection. It acts on Ctrl+C
// by copying the selection to the clipboard, as programs do, and typed text takes the selection's
// place. A window made as a terminal stands for a console, where Ctrl+C stops the program.
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Stubs.Everywhere;

public sealed class StandInWindow(StandInClipboard clipboard, long handle = 0x10010, bool isTerminal = false)
    : ITargetWindow, ITextInserter
{
    private const int VkC = 0x43;

    private readonly object _gate = new();
    private string _text = "";
    private int _start;
    private int _length;

    /// <summary>False once the program is closed: it cannot be captured, brought back or typed into.</summary>
    public bool Open { get; set; } = true;

    /// <summary>Set when Ctrl+C reached a terminal: the program in it was stopped.</summary>
    public bool Interrupted { get; private set; }

    public string Text
    {
        get { lock (_gate) return _text; }
        set { lock (_gate) (_text, _start, _length) = (value, value.Length, 0); }
    }

    /// <summary>Selects the first place the words stand in the text.</summary>
    public void Select(string words)
    {
        lock (_gate)
        {
            _start = _text.IndexOf(words, StringComparison.Ordinal);
            if (_start < 0) throw new ArgumentException("\"" + words + "\" is not in the window's text.");
            _length = words.Length;
        }
    }

    public TargetWindow? Capture() => Open ? new TargetWindow(handle, isTerminal) : null;

    public Task<bool> RestoreAsync(TargetWindow target, CancellationToken ct)
        => Task.FromResult(Open && target.Handle == handle);

    public Task InsertAsync(string text, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (!Open) throw new InsertException("no window has the keyboard focus.");
        lock (_gate)
        {
            _text = _text[.._start] + text + _text[(_start + _length)..];
            _start += text.Length;
            _length = 0;
        }
        return Task.CompletedTask;
    }

    /// <summary>Keys sent to the window while it is in front.</summary>
    public void Keys(HotkeyModifiers modifiers, int virtualKey)
    {
        if (!Open || modifiers != HotkeyModifiers.Ctrl || virtualKey != VkC) return;
        if (isTerminal)
        {
            Interrupted = true;
            return;
        }
        string selected;
        lock (_gate) selected = _text.Substring(_start, _length);
        // A program copies nothing when nothing is selected.
        if (selected.Length > 0) clipboard.SetText(selected, restore: false);
    }
}
