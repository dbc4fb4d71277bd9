/*
 * Works out, through libSystem calls, which process sits at the other end of a local socket and
 * which executables it and its parent run, and sets up browser native-host registration from the
 * app bundle on macOS. PeerProcessId turns a socket into a PID. Describe turns that PID into an
 * ObservedAgentProcess by combining ImagePath, for the process and its parent, with BsdInfo, for
 * the parent PID and start time. MacBundle finds the enclosing .app folder and chooses the
 * extension folder from it. RegisterBrowsers then syncs that extension and registers the relay
 * program that sits beside the executable.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Calrizo.Wallet.Protocol;
using Calrizo.Wallet.Registry;

namespace Calrizo.Wallet.Desktop;

/// What a socket or PID is running, through libSystem
internal sealed class MacAgentProcessInfo : IAgentProcessInfo
{
    int? IAgentProcessInfo.PeerProcessId(int socket) => PeerProcessId(socket);
    ObservedAgentProcess? IAgentProcessInfo.Describe(int pid) => Describe(pid);

    /// <summary>
    /// Returns null only when the process's own image path cannot be read. A missing parent or
    /// start time still yields a result, with those fields left null.
    /// </summary>
    internal static ObservedAgentProcess? Describe(int pid)
    {
        var path = ImagePath(pid);
        if (path is null) return null;
        var (parent, startedAt) = BsdInfo(pid);
        // The parent's path is looked up only for a positive parent PID, so a failed BsdInfo
        // (null) or a parent of 0 leaves managerPath null.
        var managerPath = parent is > 0 ? ImagePath((int)parent) : null;
        return new ObservedAgentProcess(path, managerPath, (uint)pid, startedAt);
    }

    internal static int? PeerProcessId(int socket)
    {
        var length = 4u;
        // The PID is returned only when the call reports success (0) and the returned length is
        // still 4 bytes. Any other outcome gives null.
        return getsockopt(socket, SolLocal, LocalPeerPid, out var pid, ref length) == 0 && length == 4 ? pid : null;
    }

    internal static string? ImagePath(int pid)
    {
        var path = new byte[ProcPidPathInfoMaxSize];
        var length = proc_pidpath(pid, path, (uint)path.Length);
        // proc_pidpath returns the byte count it wrote, so only that many bytes are decoded. A
        // result of 0 or less means no path and gives null.
        return length > 0 ? System.Text.Encoding.UTF8.GetString(path, 0, length) : null;
    }

    const int SolLocal = 0, LocalPeerPid = 2, ProcPidTbsdInfo = 3, BsdInfoSize = 136, ProcPidPathInfoMaxSize = 4 * 1024;

    [DllImport("libSystem", SetLastError = true)]
    static extern int getsockopt(int socket, int level, int name, out int value, ref uint length);

    [DllImport("libSystem", SetLastError = true)]
    static extern int proc_pidpath(int pid, byte[] buffer, uint size);

    [DllImport("libSystem", SetLastError = true)]
    static extern int proc_pidinfo(int pid, int flavor, ulong argument, IntPtr buffer, int size);

    /// <summary>
    /// Reads a fixed-size BSD info record for the PID into unmanaged memory and picks fields out of
    /// it by byte offset: the parent PID at 16, and two 64-bit values at 120 and 128 that become
    /// the start time.
    /// </summary>
    static (int? Parent, DateTimeOffset? StartedAt) BsdInfo(int pid)
    {
        var buffer = Marshal.AllocHGlobal(BsdInfoSize);
        try
        {
            // The call must fill exactly BsdInfoSize bytes; a short or failed read yields (null,
            // null) rather than reading fields from a partial buffer.
            if (proc_pidinfo(pid, ProcPidTbsdInfo, 0, buffer, BsdInfoSize) != BsdInfoSize) return (null, null);
            var parent = Marshal.ReadInt32(buffer, 16);
            var seconds = Marshal.ReadInt64(buffer, 120);
            var nanoseconds = Marshal.ReadInt64(buffer, 128);
            // A seconds value of 0 or below gives a null start time, while the parent PID is still
            // returned.
            return (parent, seconds <= 0 ? null : DateTimeOffset.FromUnixTimeSeconds(seconds).AddTicks(nanoseconds * 10));
        }
        finally
        {
            // The buffer is freed on every path, including the early return for a short read.
            Marshal.FreeHGlobal(buffer);
        }
    }
}

internal static class MacBundle
{
    public const string FolderName = "Agent Wallet.app";

    /// The running program's own bundle folder, or null when it is not inside one
    public static string? Current => BundleOf(AppContext.BaseDirectory);
    internal static string? BundleOf(string path)
    {
        // Walks from the path itself up through each parent folder and returns the first one whose
        // name ends in ".app", compared case-sensitively. For example, "/Applications/Agent
        // Wallet.app/Contents/MacOS/" returns "/Applications/Agent Wallet.app". The loop ends when
        // GetDirectoryName returns null at the root.
        for (var folder = Path.TrimEndingDirectorySeparator(path); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
            if (folder.EndsWith(".app", StringComparison.Ordinal)) return folder;
        return null;
    }

    /// Where the extension source folder lives, in a bundle or a normal layout
    public static string? ExtensionFolder()
    {
        var candidates = new List<string>();
        if (Current is { } current) candidates.Add(Path.Combine(current, "Contents", "Resources", "extension"));
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "extension"));
        // The bundle's Contents/Resources/extension folder is tried before
        // BaseDirectory/extension, and a candidate counts only if it holds manifest.json. With
        // neither present the result is null.
        return candidates.FirstOrDefault(folder => File.Exists(Path.Combine(folder, "manifest.json")));
    }

    /// The browsers' registrations, kept every time this runs.
    public static void RegisterBrowsers()
    {
        if (!OperatingSystem.IsMacOS()) return;
        // A custom home registers nothing unless CALRIZO_NATIVE_HOST_ROOT is set.
        if (WalletPaths.IsCustomHome && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("CALRIZO_NATIVE_HOST_ROOT"))) return;
        try
        {
            var relay = Path.Combine(AppContext.BaseDirectory, "calrizo-host");
            // Without the relay executable or an extension folder, nothing is registered and no
            // error is logged.
            if (!File.Exists(relay) || ExtensionFolder() is not { } folder) return;
            var registry = NativeHostManifests.ApplicationSupport();
            // The extension is synced into the registry location before Register runs, and
            // Register is then given the text of the chosen folder's manifest.json.
            NativeHostManifests.SyncExtension(folder, registry);
            NativeHostManifests.Register(relay, File.ReadAllText(Path.Combine(folder, "manifest.json")), registry);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or FormatException or JsonException)
        {
            // Only the listed I/O, permission and format exceptions are logged to the wallet home;
            // any other exception still propagates to the caller.
            ErrorLog.Write(WalletPaths.Home, error);
        }
    }
}
