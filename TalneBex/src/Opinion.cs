using System;

namespace TalneBex;

/// <summary>
/// The purpose judge's opinion of one call. Code and message are optional; the gate fills in its own words.
/// </summary>
public sealed class Opinion
{
    public Opinion(Decision decision, string code, string message)
    {
        Decision = decision;
        Code = code;
        Message = message;
    }

    public Decision Decision { get; }
    public string Code { get; }
    public string Message { get; }
}

public static class DecisionExtensions
{
    /// <summary>
    /// Reads a decision as JSON writes it: "allowed", "warn", "ask" or "blocked", exactly. Any other text,
    /// another case or a number included, is not a decision.
    /// </summary>
    public static bool TryParse(string text, out Decision decision)
    {
        foreach (Decision value in Enum.GetValues<Decision>())
            if (text == value.ToString().ToLowerInvariant())
            {
                decision = value;
                return true;
            }
        decision = Decision.Allowed;
        return false;
    }
}
