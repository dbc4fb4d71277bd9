namespace Calrizo.Wallet.Sources;

/// <summary>The kinds of agent program the wallet knows how to ask: each has its own command line
/// (AgentCliSource's is Claude Code's).</summary>
public static class AgentFlavors
{
    /// <summary>Claude Code, or a launcher built on it.</summary>
    public const string Claude = "claude";

    /// <summary>Whether the wallet can talk to this kind of agent.</summary>
    public static bool Known(string? flavor) =>
        string.Equals(flavor?.Trim(), Claude, StringComparison.OrdinalIgnoreCase);

    /// <summary>The agent kind in plain words.</summary>
    public static string Name(string? flavor) =>
        Known(flavor) ? "Claude Code" : string.IsNullOrWhiteSpace(flavor) ? "an unknown agent" : flavor.Trim();
}
