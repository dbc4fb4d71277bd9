using System.Security.Cryptography;
using System.Text;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Registry;

/// <summary>
/// What the wallet saw at the other end of the agent pipe: the bridge program, the program that
/// started it (its parent), the bridge's process id and when it started.
/// </summary>
public sealed record ObservedAgentProcess(string ImagePath, string? ParentPath, uint ProcessId, DateTimeOffset? StartedAt);

/// <summary>
/// Names the process at the other end of a pipe connection; one per operating system.
/// </summary>
public interface IAgentProcessInfo
{
    /// <summary>The peer's process id for a connected socket or pipe handle, or null.</summary>
    int? PeerProcessId(int socket);

    /// <summary>The process and its parent, or null when the process cannot be read.</summary>
    ObservedAgentProcess? Describe(int pid);
}

public enum AgentConsentDecision
{
    Allow,
    NotNow,
    Block,
    /// <summary>No answer came: the prompt was busy, or the connection closed first.</summary>
    Denied,
}

/// <summary>
/// An agent as the wallet knows it. The id comes from the parent program the wallet observed,
/// not from the name the bridge sends, which any program can choose.
/// </summary>
public sealed record AgentIdentity(string Id, string Name, string? ObservedParentPath, string? BridgePath, uint? ProcessId)
{
    private static readonly HashSet<string> Interpreters = new(StringComparer.OrdinalIgnoreCase)
    {
        "node", "nodejs", "bun", "deno", "python", "pythonw", "py", "pypy", "uv", "uvx", "npx", "npm", "pnpm", "yarn",
        "tsx", "ts-node", "ruby", "perl", "php", "java", "javaw", "dotnet", "sh", "bash", "dash", "zsh", "fish", "ksh",
        "csh", "tcsh", "env", "pwsh", "powershell", "cmd", "wscript", "cscript", "osascript",
    };

    public bool ParentIsInterpreter => IsInterpreterPath(ObservedParentPath);

    /// <summary>
    /// True for a shell or a language runtime (python3.12 counts as python): anything started
    /// through one shares its approval.
    /// </summary>
    public static bool IsInterpreterPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var name = Path.GetFileName(path.Replace('\\', '/').TrimEnd('/'));
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return Interpreters.Contains(name) || Interpreters.Contains(name.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '.'));
    }

    /// <summary>
    /// The identity for a hello. The shown name is the one the bridge sent, cleaned, else the
    /// parent program's file name; the id is a hash of the observed parent path.
    /// </summary>
    public static AgentIdentity From(string? helloName, ObservedAgentProcess? observed)
    {
        var parent = observed?.ParentPath;
        var name = SourceLabels.Clean(helloName)
            ?? (parent is null ? "An unknown agent" : Path.GetFileNameWithoutExtension(parent.Replace('\\', '/')));
        var key = parent is null ? "unknown:" + name : "parent:" + (OperatingSystem.IsWindows() ? parent.ToLowerInvariant() : parent);
        var id = "agent-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16].ToLowerInvariant();
        return new AgentIdentity(id, name, parent, observed?.ImagePath, observed?.ProcessId);
    }
}
