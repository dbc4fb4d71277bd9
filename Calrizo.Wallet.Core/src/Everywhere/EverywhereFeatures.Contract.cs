using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrizo.Wallet.Everywhere;

// Key codes for virtual-key hotkeys (Windows/X11). No platform calls.
public static class HotkeyKeys
{
    // Keys the code uses: leaving the check, and showing the keys the check can work with.
    public const int Escape = 0x1B;
    public const int Space = 0x20;

    // The keys that count as modifiers: the generic code and the code of each side.
    private static readonly int[] CtrlCodes = { 0x11, 0xA2, 0xA3 };
    private static readonly int[] AltCodes = { 0x12, 0xA4, 0xA5 };
    private static readonly int[] ShiftCodes = { 0x10, 0xA0, 0xA1 };
    private static readonly int[] WinCodes = { 0x5B, 0x5C };

    /// <summary>
    /// Matching ignores case, so "CTRL" and "Ctrl" both give Ctrl; an unknown name gives null
    /// rather than throwing.
    /// </summary>
    public static HotkeyModifiers? ModifierOf(string name) => name.ToLowerInvariant() switch
    {
        "ctrl" or "control" or "ctl" => HotkeyModifiers.Ctrl,
        "alt" or "option" => HotkeyModifiers.Alt,
        "shift" => HotkeyModifiers.Shift,
        "meta" or "windows" or "win" or "cmd" or "super" => HotkeyModifiers.Win,
        _ => null,
    };

    public static HotkeyModifiers? ModifierOfCode(int code)
    {
        // A side-specific code and the generic one map to the same flag, so left Ctrl (0xA2) and
        // Ctrl (0x11) both read as Ctrl.
        if (System.Array.IndexOf(CtrlCodes, code) >= 0) return HotkeyModifiers.Ctrl;
        if (System.Array.IndexOf(AltCodes, code) >= 0) return HotkeyModifiers.Alt;
        if (System.Array.IndexOf(ShiftCodes, code) >= 0) return HotkeyModifiers.Shift;
        if (System.Array.IndexOf(WinCodes, code) >= 0) return HotkeyModifiers.Win;
        return null;
    }

    // The Windows virtual-key codes a modifier's key can be: the generic one and
    // both the left and the right.
    public static IReadOnlyList<int> CodesOf(HotkeyModifiers modifier) => modifier switch
    {
        HotkeyModifiers.Ctrl => CtrlCodes,
        HotkeyModifiers.Alt => AltCodes,
        HotkeyModifiers.Shift => ShiftCodes,
        HotkeyModifiers.Win => WinCodes,
        _ => System.Array.Empty<int>(),
    };

    // Letters and digits are their own virtual-key codes, so they need no list.
    public static int? CodeOf(string name)
    {
        if (name.Length == 1)
        {
            var c = char.ToUpperInvariant(name[0]);
            if (c is >= 'A' and <= 'Z') return c;
            if (c is >= '0' and <= '9') return c;
        }

        // NumberStyles.None rejects signs and spaces, so "F+1" fails; "F1" gives 0x70 and "F24"
        // gives 0x70 + 23 = 0x87.
        if (name.Length is 2 or 3 && name[0] is 'F' or 'f'
            && int.TryParse(name.AsSpan(1), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && n is >= 1 and <= 24)
            return 0x70 + n - 1;

        // Named is tried before Aliases, each ignoring case.
        foreach (var (known, code) in Named)
            if (System.StringComparer.OrdinalIgnoreCase.Equals(known, name)) return code;

        return Aliases.TryGetValue(name, out var alias) ? alias : null;
    }

    // The name a code is written with. A code that is not in any list is shown in
    // hex, so it is identifiable.
    public static string NameOf(int code)
    {
        // Letters and digits name themselves, so CodeOf(NameOf(code)) gives the code back.
        if ('A' <= code && code <= 'Z' || '0' <= code && code <= '9')
            return ((char)code).ToString();

        if (0x70 <= code && code <= 0x87)
            return "F" + (code - 0x70 + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The first entry with the code wins, so 0xBB is written "Equals", never "Plus".
        foreach (var (name, value) in Named)
            if (value == code) return name;

        // For example 0x5D, which is in no list, is written "Key5D".
        return "Key" + code.ToString("X2", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static bool IsFunctionKey(int code) => 0x70 <= code && code <= 0x87;

    /// <summary>
    /// Order matters: NameOf takes the first name for a code.
    /// </summary>
    private static readonly (string Name, int Code)[] Named =
    {
        ("Space", 0x20), ("Enter", 0x0D), ("Tab", 0x09), ("Backspace", 0x08),
        ("Escape", 0x1B), ("Insert", 0x2D), ("Delete", 0x2E), ("Home", 0x24),
        ("End", 0x23), ("PageUp", 0x21), ("PageDown", 0x22),
        ("Up", 0x26), ("Down", 0x28), ("Left", 0x25), ("Right", 0x27),
        ("Grave", 0xC0), ("Minus", 0xBD), ("Equals", 0xBB), ("Plus", 0xBB),
        ("Comma", 0xBC), ("Period", 0xBE), ("Slash", 0xBF), ("Semicolon", 0xBA),
        ("Quote", 0xDE), ("OpenBracket", 0xDB), ("CloseBracket", 0xDD),
        ("Backslash", 0xDC), ("Pause", 0x13), ("PrintScreen", 0x2C), ("ScrollLock", 0x91),
    };

    /// <summary>
    /// Aliases are only read when parsing, never when naming, so 0x0D is written "Enter", not
    /// "Return".
    /// </summary>
    private static readonly Dictionary<string, int> Aliases = new(System.StringComparer.OrdinalIgnoreCase)
    {
        ["Return"] = 0x0D, ["Esc"] = 0x1B, ["Escape"] = 0x1B, ["Del"] = 0x2E,
        ["Ins"] = 0x2D, ["PgUp"] = 0x21, ["PgDn"] = 0x22, ["PgDown"] = 0x22,
        ["Spacebar"] = 0x20, ["BackQuote"] = 0xC0, ["Tilde"] = 0xC0, ["Dash"] = 0xBD,
        ["Apostrophe"] = 0xDE, ["ArrowUp"] = 0x26, ["ArrowDown"] = 0x28,
        ["ArrowLeft"] = 0x25, ["ArrowRight"] = 0x27
    };
}

// Watches the keyboard for the wallet's two hotkeys and reports each press and each
// let-go. No platform calls: the platform shim only says which key an event is.
public sealed class HotkeyMonitor : System.IDisposable
{
    private readonly IKeyboardHook _hook;
    private readonly object _gate = new();
    private readonly System.Collections.Generic.HashSet<int> _down = new();
    private System.Collections.Generic.Dictionary<EverywhereFeature, Hotkey> _bindings = new();
    private EverywhereFeature? _active;
    private Hotkey _activeKey;
    private readonly System.Collections.Generic.HashSet<int> _swallowUps = new();
    private bool _started;

    public HotkeyMonitor(IKeyboardHook hook) => _hook = hook;

    // A hotkey was pressed. The feature is carried out while the key is down.
    public event System.Action<EverywhereFeature>? Pressed;

    // The last key of that hotkey was let go.
    public event System.Action<EverywhereFeature>? Released;

    // Esc was pressed, and Everywhere itself reported it wants the key.
    public event System.Action? EscapePressed;

    // True when Esc should close Everywhere rather than reach the app underneath.
    public System.Func<bool>? WantsEscape { get; set; }

    /// <summary>
    /// Read under the lock because SetBindings and Dispose change it from other threads.
    /// </summary>
    public bool Listening { get { lock (_gate) return _started; } }

    // Replaces the hotkeys to watch for. The keyboard hook runs while there is at
    // least one.
    public void SetBindings(System.Collections.Generic.IReadOnlyDictionary<EverywhereFeature, Hotkey> bindings)
    {
        bool start, stop;
        lock (_gate)
        {
            // The bindings are copied into a new dictionary. Clearing _down forgets keys held
            // right now, so a modifier already down does not count until it is pressed again; a
            // held hotkey gets no Released.
            _bindings = new(bindings);
            _active = null;
            _swallowUps.Clear();
            _down.Clear();
            // The flag flips inside the lock so two callers never both start or both stop; the
            // hook itself is called after the lock is released.
            start = _bindings.Count > 0 && !_started;
            stop = _bindings.Count == 0 && _started;
            if (start) _started = true;
            if (stop) _started = false;
        }
        if (start) _hook.Start(Handle);
        if (stop) _hook.Stop();
    }

    // Runs on the keyboard hook's thread; the handlers are called outside the lock.
    private bool Handle(KeyEvent e)
    {
        // Keystrokes sent by a program, Everywhere's own among them, are let
        // through untouched.
        if (e.Injected) return false;

        // Handlers are only recorded under the lock and run after it is released, so subscriber
        // code never runs while the lock is held.
        Action? act = null;
        var swallow = false;
        lock (_gate)
        {
            // _down is updated first, so on a modifier's release HeldModifiers already leaves that
            // key out.
            if (e.Down) _down.Add(e.VirtualKey);
            else _down.Remove(e.VirtualKey);

            var keyModifier = HotkeyKeys.ModifierOfCode(e.VirtualKey);

            if (e.Down)
            {
                // A modifier going down is never a hotkey on its own and passes
                // through.
                if (keyModifier is null && _active != null && e.VirtualKey == _activeKey.VirtualKey)
                {
                    // The held hotkey's key repeating goes nowhere.
                    swallow = true;
                }
                else if (keyModifier is null)
                {
                    // Modifiers must match exactly: with Ctrl+Alt+Space bound,
                    // Ctrl+Alt+Shift+Space does not fire.
                    var mods = HeldModifiers();
                    // Only one hotkey is active at a time; while one is held, another's key is not
                    // matched.
                    if (_active == null)
                        foreach (var (feature, hotkey) in _bindings)
                            if (hotkey.VirtualKey == e.VirtualKey
                                && hotkey.Modifiers == mods)
                            {
                                _active = feature;
                                // Kept so key repeats can be swallowed and the release can be
                                // recognised.
                                _activeKey = hotkey;
                                // The key was going to the focused application;
                                // it must not get half the shortcut.
                                _swallowUps.Add(e.VirtualKey);
                                swallow = true;
                                act = () => Pressed?.Invoke(feature);
                                break;
                            }

                    // A plain Esc, or any Esc while a hotkey is held, leaves
                    // Everywhere when it asks for the key.
                    if (!swallow && e.VirtualKey == HotkeyKeys.Escape
                        && (mods == 0 || _active != null)
                        && (WantsEscape?.Invoke() ?? false))
                    {
                        // Esc's up is swallowed as well, like the hotkey's.
                        _swallowUps.Add(e.VirtualKey);
                        swallow = true;
                        act = () => EscapePressed?.Invoke();
                    }
                }
            }
            else
            {
                // A modifier's release ends the hotkey only if no other key for that modifier is
                // still down: letting go of left Ctrl while right Ctrl is held keeps it active.
                if (_active is { } releasing
                    && (e.VirtualKey == _activeKey.VirtualKey
                        || keyModifier is { } modifier
                        && _activeKey.Modifiers.HasFlag(modifier)
                        && !HeldModifiers().HasFlag(modifier)))
                {
                    // Cleared so later releases of the other keys do not send Released again.
                    _active = null;
                    act = () => Released?.Invoke(releasing);
                }

                // Its down was swallowed; its up is too.
                if (_swallowUps.Remove(e.VirtualKey)) swallow = true;
            }
        }

        act?.Invoke();
        // True keeps the event from the focused program; false lets it through.
        return swallow;
    }

    private HotkeyModifiers HeldModifiers()
    {
        HotkeyModifiers held = 0;
        foreach (var code in _down)
            if (HotkeyKeys.ModifierOfCode(code) is { } modifier)
                held |= modifier;
        return held;
    }

    public void Dispose()
    {
        bool stop;
        lock (_gate)
        {
            // The hook is stopped only if it was started, but it is disposed either way.
            stop = _started;
            _started = false;
            _bindings = new();
        }
        if (stop) _hook.Stop();
        _hook.Dispose();
    }
}

// Which hotkeys can be chosen, and the messages for those that cannot.
public static class HotkeyRules
{
    // The copy, paste, save and so on shortcuts of Windows and X11. Claiming one
    // would leave the same key press meaning two things.
    private static readonly string[] Reserved =
    {
        "Ctrl+C", "Ctrl+V", "Ctrl+X", "Ctrl+Z", "Ctrl+Y", "Ctrl+A", "Ctrl+S", "Ctrl+F",
        "Ctrl+P", "Ctrl+N", "Ctrl+O", "Ctrl+W", "Ctrl+T", "Ctrl+R", "Ctrl+Shift+Z",
        "Ctrl+Shift+T", "Ctrl+Shift+N", "Ctrl+Insert", "Shift+Insert", "Shift+Delete",
        "Alt+F4", "Alt+Tab", "Alt+Esc", "Alt+Space", "Ctrl+Esc", "Ctrl+Shift+Esc",
        "Ctrl+Alt+Delete", "Alt+Enter",
    };

    // Null when Everywhere can record this hotkey. The message says why not.
    public static string? Problem(Hotkey hotkey, EverywhereFeature feature, Hotkey? other)
    {
        var key = hotkey.VirtualKey;
        // Below, 0x7C to 0x87 is F13 to F24 (0x70 + 12 = 0x7C). Shift alone does not count, so
        // Shift+A is refused.
        var modifiers = hotkey.Modifiers;

        // Esc already has a job: it cancels what Everywhere is doing.
        if (key == HotkeyKeys.Escape)
            return "Esc cancels what Everywhere is doing, so it cannot also start it. Choose another key.";

        // Windows itself keeps the Win key for its own shortcuts; a hotkey on it
        // fights the taskbar.
        if (modifiers.HasFlag(HotkeyModifiers.Win))
            return "Windows keeps the Win key for its own shortcuts. Use Ctrl, Alt or Shift instead.";

        // Without Ctrl or Alt a hotkey would take its key away from typing; only
        // F13 to F24 on their own are allowed.
        if ((modifiers & (HotkeyModifiers.Ctrl | HotkeyModifiers.Alt)) == 0
            && !(modifiers == 0 && key is >= 0x7C and <= 0x87))
            return HotkeyKeys.IsFunctionKey(key)
                ? "F1 to F12 are used by many programs. Add Ctrl or Alt, or use F13 to F24."
                : "A hotkey needs Ctrl or Alt with the key (for example Ctrl+Alt+Space); without one it would stop you typing that key.";

        // Matching is exact, so Ctrl+Shift+C is not caught by "Ctrl+C".
        if (Reserved.Any(r => Hotkey.TryParse(r, out var reserved, out _) && reserved == hotkey))
            return $"{hotkey} is a shortcut that Windows and most programs use (copy, paste, close and the like). Choose another combination.";

        if (other is { } sharedWith && sharedWith == hotkey)
            return $"{hotkey} is already the hotkey of {(feature == EverywhereFeature.Check ? "dictation" : "the check of selected text")}. Each needs its own.";

        return null;
    }

    // The message for a hotkey the system will not hand over.
    public static string TakenMessage(Hotkey hotkey, EverywhereFeature feature, HotkeyProbeResult probe)
    {
        // The Windows detail is appended only when the probe gave a non-blank one.
        var other = feature == EverywhereFeature.Check
            ? "another program"
            : "another program (a dictation program such as Handy, for example)";

        return
            $"{hotkey} is already used by {other}, so the wallet would fight with it. "
            + $"Choose another combination for {(feature == EverywhereFeature.Check ? "the check" : "dictation")}, "
            + "or change the hotkey in that program."
            + (string.IsNullOrWhiteSpace(probe.Detail) ? "" : $" (Windows said: {probe.Detail})");
    }

    // Turns typed text into a hotkey, or gives the message to show: the text must
    // parse, pass the rules above and, where a probe is given, be free.
    public static (Hotkey? Hotkey, string? Problem) Validate(string text, EverywhereFeature feature, string otherText, IHotkeyProbe? probe)
    {
        if (!Hotkey.TryParse(text, out var hotkey, out var problem))
            return (null, problem);

        // If the other feature's text does not parse, no clash with it is checked.
        var other = Hotkey.TryParse(otherText, out var o, out _) ? (Hotkey?)o : null;
        if (Problem(hotkey, feature, other) is { } ruleProblem)
            return (null, ruleProblem);

        // The probe runs only after the rules pass. With no probe, or a result that is null, the
        // hotkey is accepted.
        var probed = probe?.Probe(hotkey);
        if (probed is { Free: false })
            return (null, TakenMessage(hotkey, feature, probed));

        return (hotkey, null);
    }
}
