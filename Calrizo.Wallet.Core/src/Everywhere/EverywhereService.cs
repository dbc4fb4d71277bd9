using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Everywhere;

/// <summary>
/// What the two hotkeys amount to.
/// </summary>
public enum FeatureState
{
    /// <summary>Turned off.</summary>
    Off,

    /// <summary>On, with a binding that took hold.</summary>
    On,

    /// <summary>On, but the binding is empty, unwritable, or taken.</summary>
    Problem
}

public sealed record FeatureStatus(FeatureState State, string? Message = null);

public sealed record EverywhereStatus(FeatureStatus Dictation, FeatureStatus Check)
{
    public static readonly EverywhereStatus Off = new(new FeatureStatus(FeatureState.Off), new FeatureStatus(FeatureState.Off));
}

/// <summary>
/// Owns the shortcuts for the program's lifetime: reads the two bindings from
/// settings, decides which to hold, gives them to the monitor, and keeps saying
/// what it did about it through <see cref="Status"/>.
/// </summary>
public sealed class EverywhereService : IDisposable
{
    private readonly SettingsStore _store;
    private readonly HotkeyMonitor _monitor;
    private readonly DictationController _dictation;
    private readonly SelectionCheckController _check;
    private readonly IHotkeyProbe? _probe;
    private readonly IKeyboard? _keyboard;

    private readonly object _gate = new();
    private string _applied = "";
    private EverywhereStatus _status = EverywhereStatus.Off;

    // What each key does. Read on the monitor's thread, so it is a finished map
    // that is replaced whole and never changed.
    private volatile IReadOnlyDictionary<EverywhereFeature, Hotkey> _bound = new Dictionary<EverywhereFeature, Hotkey>();

    private bool _started;

    public EverywhereService(SettingsStore store, HotkeyMonitor monitor, DictationController dictation, SelectionCheckController check, IHotkeyProbe? probe = null, IKeyboard? keyboard = null)
    {
        _store = store;
        _monitor = monitor;
        _dictation = dictation;
        _check = check;
        _probe = probe;
        _keyboard = keyboard;

        monitor.Pressed += OnPressed;
        monitor.Released += OnReleased;

        // Escape cancels a dictation only while there is one to cancel, and
        // belongs to whatever is under the cursor otherwise.
        monitor.EscapePressed += () => { _ = _dictation.CancelAsync(); };
        // Asked on the monitor's thread; Busy reads the volatile phase.
        monitor.WantsEscape = () => _dictation.Busy;
    }

    public EverywhereStatus Status
    {
        get
        {
            lock (_gate) return _status;
        }
    }

    public event Action? StatusChanged;

    public void Start()
    {
        // A second call does nothing, so Apply is subscribed only once.
        if (_started) return;
        _started = true;
        _store.Changed += Apply;
        Apply();
    }

    public void Apply()
    {
        var (dictationOn, dictationText, checkOn, checkText) = _store.Read(
            s => (s.Everywhere.DictationOn, s.Everywhere.DictationHotkey, s.Everywhere.CheckOn, s.Everywhere.CheckHotkey));

        var bindings = new Dictionary<EverywhereFeature, Hotkey>();

        lock (_gate)
        {
            // All four values together. A Changed event for unrelated settings finds the same key
            // and leaves the bindings alone.
            var key = string.Join('|', dictationOn, dictationText, checkOn, checkText);
            if (key == _applied) return;
            _applied = key;

            // Each binding is checked against the other's text only while the other feature is on,
            // so a key kept by a feature that is off blocks nothing.
            var dictation = Decide(EverywhereFeature.Dictation, dictationOn, dictationText, checkOn ? checkText : null, bindings);
            var check = Decide(EverywhereFeature.Check, checkOn, checkText, dictationOn ? dictationText : null, bindings);

            _status = new EverywhereStatus(dictation, check);
        }

        // Replaced before the monitor gets the bindings, so a press of a new key finds its entry
        // in OnPressed. This runs outside the lock, so no handler is called while _gate is held.
        _bound = bindings;
        _monitor.SetBindings(bindings);

        // Turning a feature off is not only forgetting its key. A recording that
        // is running is cancelled; leaving it would leave the wallet recording
        // by itself, with no key to end it.
        if (!dictationOn) _ = _dictation.CancelAsync();
        if (!checkOn) _ = _check.CloseAsync();

        StatusChanged?.Invoke();
    }

    /// <summary>Checks a binding and, when it holds, adds it to the bindings.</summary>
    private FeatureStatus Decide(EverywhereFeature feature, bool on, string text, string? otherText, Dictionary<EverywhereFeature, Hotkey> bindings)
    {
        if (!on) return new FeatureStatus(FeatureState.Off);

        var validated = HotkeyRules.Validate(text, feature, otherText, _probe);
        if (validated.Hotkey is not { } hotkey) return new FeatureStatus(FeatureState.Problem, validated.Problem);

        bindings[feature] = hotkey;
        return new FeatureStatus(FeatureState.On);
    }

    private void OnPressed(EverywhereFeature feature)
    {
        // Not awaited: this runs on the monitor's thread, which must not wait for dictation or the
        // check.
        if (feature == EverywhereFeature.Dictation) _dictation.PressAsync();
        else _check.HotkeyAsync();

        // A shortcut with Alt would otherwise open the menu bar under it.
        if (_keyboard is not null
            && _bound.TryGetValue(feature, out var hotkey)
            && hotkey.Modifiers.HasFlag(HotkeyModifiers.Alt))
        {
            // Sent to the thread pool so the monitor's thread is not held up by the masking.
            ThreadPool.QueueUserWorkItem(_ => _keyboard.MaskMenuKey());
        }
    }

    private void OnReleased(EverywhereFeature feature)
    {
        if (feature == EverywhereFeature.Dictation) _dictation.ReleaseAsync();
    }

    public void Dispose()
    {
        _store.Changed -= Apply;
        _monitor.Dispose();
    }
}
