namespace Calrizo.Wallet.Everywhere;

/// <summary>The window the text was selected in.</summary>
public sealed record TargetWindow(long Handle, bool IsTerminal);
