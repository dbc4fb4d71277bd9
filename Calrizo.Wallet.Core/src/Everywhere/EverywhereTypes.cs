namespace Calrizo.Wallet.Everywhere;

/// <summary>The modifier keys a hotkey holds down with its key; flags, so they combine.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Ctrl = 1,
    Alt = 2,
    Shift = 4,
    Win = 8
}

/// <summary>The two things Everywhere does, each with its own hotkey.</summary>
public enum EverywhereFeature
{
    Dictation,

    /// <summary>The check of selected text.</summary>
    Check
}

/// <summary>Which moment of the check its screen shows.</summary>
public enum CheckPhase
{
    /// <summary>The selection is read and the actions wait for a choice.</summary>
    None,

    /// <summary>The model works on the chosen action.</summary>
    Working,

    /// <summary>The model's answer is there to copy or put in place.</summary>
    Answer,

    /// <summary>A message instead of an answer: nothing selected, a failure.</summary>
    Message
}

/// <summary>What the small notice of dictation says.</summary>
public enum IndicatorKind
{
    Listening,
    Writing,

    /// <summary>A short word that needs no action, such as a recording that was too short.</summary>
    Notice,
    Error
}

/// <summary>The text could not be typed where the cursor is.</summary>
public sealed class InsertException(string message) : Exception(message);
