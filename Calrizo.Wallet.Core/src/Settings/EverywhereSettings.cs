namespace Calrizo.Wallet.Settings;

/// <summary>
/// Everywhere: dictation and the check of selected text, both off until the visitor turns them on,
/// and what their own calls may spend.
/// </summary>
public sealed class EverywhereSettings
{
    public bool DictationOn { get; set; }
    public string DictationHotkey { get; set; } = "Ctrl+Alt+Space";

    /// <summary>"hold" records while the hotkey is held, "toggle" from one press to the next.</summary>
    public string DictationMode { get; set; } = "hold";

    /// <summary>The language spoken; null or empty lets the speech model tell.</summary>
    public string? DictationLanguage { get; set; }

    /// <summary>The visitor has read what turning the feature on means.</summary>
    public bool DictationExplained { get; set; }

    public bool CheckOn { get; set; }
    public string CheckHotkey { get; set; } = "Ctrl+Alt+K";
    public bool CheckExplained { get; set; }
    public List<CheckAction> Actions { get; set; } = DefaultActions();

    /// <summary>The check may fall back to a free public demo model.</summary>
    public bool AllowFreeCloud { get; set; }

    /// <summary>Everywhere may fall back to a paid source, asking first unless PaidWithoutAsking.</summary>
    public bool AllowPaid { get; set; }
    public bool PaidWithoutAsking { get; set; }

    /// <summary>The wallet's two actions, new each time so an edit never changes the defaults.</summary>
    public static List<CheckAction> DefaultActions() =>
    [
        new CheckAction
        {
            Name = "Correct",
            Prompt = "Correct the spelling, grammar and punctuation of the text. Keep its language, its meaning and its tone.",
        },
        new CheckAction
        {
            Name = "Clarify",
            Prompt = "Rewrite the text so that it reads clearly and simply. Keep its language and everything it says.",
        },
    ];
}

/// <summary>One button of the check: its name and the instruction the model gets with the selected text.</summary>
public sealed class CheckAction
{
    public string Name { get; set; } = "";
    public string Prompt { get; set; } = "";
}
