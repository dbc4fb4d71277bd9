// Stands in for Windows' low-level keyboard hook (SetWindowsHookEx with WH_KEYBOARD_LL), which sees
// every key in every program. Here the keys are fed in by hand: Press and Release give one event to
// the handler, as the hook would, and tell whether it kept the key from the focused program.
using Calrizo.Wallet.Everywhere;

namespace Calrizo.Stubs.Everywhere;

public sealed class StandInKeyboardHook(StandInKeyboard? keyboard = null) : IKeyboardHook
{
    private Func<KeyEvent, bool>? _handler;

    public bool Running => _handler is not null;

    public void Start(Func<KeyEvent, bool> handler) => _handler = handler;

    public void Stop() => _handler = null;

    public void Dispose() => Stop();

    /// <summary>A key goes down; true when the hook kept it from the focused program.</summary>
    public bool Press(int virtualKey) => Feed(new KeyEvent(virtualKey, true, false));

    public bool Release(int virtualKey) => Feed(new KeyEvent(virtualKey, false, false));

    /// <summary>Presses the keys in order, then lets them go in reverse order.</summary>
    public void Stroke(params int[] virtualKeys)
    {
        foreach (var key in virtualKeys) Press(key);
        foreach (var key in virtualKeys.Reverse()) Release(key);
    }

    private bool Feed(KeyEvent e)
    {
        // The keyboard the wallet reads is the same one the hook watches.
        keyboard?.Physical(e.VirtualKey, e.Down);
        return _handler?.Invoke(e) ?? false;
    }
}
