namespace Calrizo.Wallet.Settings;

/// <summary>
/// The agent guard: the judge model that reads requests to the visitor's agents, how strict it is,
/// what it may spend, and the owner's own wording of its questions (null or empty keeps the wallet's).
/// </summary>
public sealed class GuardSettings
{
    /// <summary>"jev" (the default when empty), "jev-typesafe", or the id of one of the visitor's sources.</summary>
    public string? Judge { get; set; }

    /// <summary>"strict", "normal" or "relaxed".</summary>
    public string Strictness { get; set; } = "normal";
    public string DailyLimit { get; set; } = Money.ToSpec(2.00m);

    /// <summary>The longest input one call to a judge of the visitor's sees.</summary>
    public int MaxInputChars { get; set; } = 8000;

    /// <summary>When the guard cannot look, no request reaches the agent.</summary>
    public bool StopWhenUnavailable { get; set; } = true;

    public string? OnPurposeText { get; set; }
    public string? HarmText { get; set; }
    public string? RedirectText { get; set; }
    public string? PurposeRiskText { get; set; }
}
