namespace Calrizo.Wallet.Engine;

/// <summary>One suggested cap, ready to show on a button: "Raise to 3.00".</summary>
public sealed record RaiseChoice(string Label, string NewText, decimal Value);

/// <summary>
/// Everything the small "raise the cap" form needs to know.
/// </summary>
public sealed record RaiseModel(
    string Origin,
    string Host,
    string Whose,
    string Name,
    string Now,
    IReadOnlyList<RaiseChoice> Raises,
    string SettingsPage);
