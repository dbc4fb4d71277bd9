// Stands in for the Windows keyboard as the wallet uses it (GetAsyncKeyState and SendInput): which
// keys are held, and keys sent to the program in front. Every chord sent is recorded, and goes to
// the window in front, which acts on it as a program would.
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Stubs.Everywhere;

public sealed class StandInKeyboard : IKeyboard
{
    private readonly object _gate = new();
    private readonly HashSet<int> _held = [];
    private readonly List<Hotkey> _chords = [];
    private readonly List<int> _keyUps = [];

    /// <summary>The program the keys go to.</summary>
    public StandInWindow? Front { get; set; }

    public IReadOnlyList<Hotkey> Chords { get { lock (_gate) return _chords.ToList(); } }

    /// <summary>The key-ups the wallet sent for keys it found held.</summary>
    public IReadOnlyList<int> KeyUps { get { lock (_gate) return _keyUps.ToList(); } }

    public int MenuMasks { get; private set; }

    public bool IsDown(int virtualKey)
    {
        lock (_gate) return _held.Contains(virtualKey);
    }

    public void KeyUp(int virtualKey)
    {
        lock (_gate)
        {
            _held.Remove(virtualKey);
            _keyUps.Add(virtualKey);
        }
    }

    public void Chord(HotkeyModifiers modifiers, int virtualKey)
    {
        lock (_gate) _chords.Add(new Hotkey(modifiers, virtualKey));
        Front?.Keys(modifiers, virtualKey);
    }

    public void MaskMenuKey()
    {
        lock (_gate) MenuMasks++;
    }

    /// <summary>A key the user pressed or let go of.</summary>
    public void Physical(int virtualKey, bool down)
    {
        lock (_gate)
        {
            if (down) _held.Add(virtualKey);
            else _held.Remove(virtualKey);
        }
    }
}
