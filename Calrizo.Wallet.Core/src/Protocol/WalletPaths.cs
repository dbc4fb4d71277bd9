using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// Where the wallet keeps its data and how its pipes are named. The wallet, the browser's host
/// and the MCP bridge work these out alike from the same environment, so they find each other.
/// </summary>
public static class WalletPaths
{
    /// <summary>Names a folder of its own for the wallet's data, as tests and trials use.</summary>
    public const string HomeVariable = "CALRIZO_WALLET_HOME";

    public static bool IsCustomHome => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(HomeVariable));

    /// <summary>The wallet's own data folder.</summary>
    public static string Home => IsCustomHome
        ? Path.GetFullPath(Environment.GetEnvironmentVariable(HomeVariable)!)
        : Path.Combine(DataRoot, "CALRIZO");

    /// <summary>
    /// The user's data root (~/.local/share on Linux), where installed copies live; a custom home
    /// keeps them inside itself. Made when it does not exist yet, as on a fresh account.
    /// </summary>
    public static string DataRoot => IsCustomHome
        ? Home
        : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>The running program's version, without the build's source revision.</summary>
    public static string Version =>
        ((Assembly.GetEntryAssembly() ?? typeof(WalletPaths).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "0.0.0")
        .Split('+')[0];

    /// <summary>The pipe the browser's host and the wallet's own processes talk on.</summary>
    public static string PipeName() => Name("wallet");

    /// <summary>The pipe the MCP bridge talks on.</summary>
    public static string McpPipeName() => Name("mcp");

    /// <summary>
    /// On Windows a pipe name; elsewhere the path of a Unix socket in a folder only this user may
    /// enter. Each home gets its own names, so a trial wallet never answers for the real one.
    /// </summary>
    private static string Name(string kind)
    {
        var home = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Home)))[..16].ToLowerInvariant();
        if (OperatingSystem.IsWindows()) return $"calrizo-{kind}-{Environment.UserName}-{home}";
        // A socket path must stay under 104 bytes (macOS; 108 on Linux): the runtime folder or the
        // temporary one when that is short enough, else /tmp.
        var root = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") is { Length: > 0 } runtime && Path.IsPathRooted(runtime)
            ? runtime
            : Path.GetTempPath();
        var folder = $"calrizo-{Environment.UserName}";
        var path = Path.Combine(root, folder, $"{kind}-{home}.sock");
        return Encoding.UTF8.GetByteCount(path) < 104 ? path : Path.Combine("/tmp", folder, $"{kind}-{home}.sock");
    }

    /// <summary>Makes the socket's folder, open to this user alone (0700). Nothing to do on Windows.</summary>
    public static void PrepareSocketFolder(string pipeName)
    {
        if (OperatingSystem.IsWindows()) return;
        var folder = Path.GetDirectoryName(pipeName)!;
        Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // A folder that was already there is closed too; one owned by another user fails here,
        // before any socket is made in it.
        File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>Makes the socket readable and writable by this user alone (0600). Nothing to do on Windows.</summary>
    public static void CloseSocketToOtherUsers(string pipeName)
    {
        if (OperatingSystem.IsWindows() || !File.Exists(pipeName)) return;
        File.SetUnixFileMode(pipeName, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
