namespace Calrizo.Wallet.Everywhere;

// What the panel shows for one moment of the check.
public sealed record CheckView(
    CheckPhase Phase,
    System.Collections.Generic.IReadOnlyList<string> Actions,
    string Running,
    string Text,
    bool CanReplace,
    string? Status = null);
