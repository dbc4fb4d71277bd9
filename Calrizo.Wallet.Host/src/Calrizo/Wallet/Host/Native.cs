/*
 * Starts an executable through Win32 CreateProcessW, asking for breakaway from the caller's job
 * object, a Unicode environment and the executable's folder as working directory, then releases
 * the returned handles so the child runs untracked.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Calrizo.Wallet.Host;

internal static class Native
{
    // Start the wallet outside the host's job so closing Chrome can't take the wallet down.
    private const uint CreateBreakawayFromJob = 0x01000000;
    private const uint CreateUnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct StartupInfo
    {
        public int cb;
        public string? lpReserved;
        public string? lpDesktop;
        public string? lpTitle;
        public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
        public short wShowWindow, cbReserved2;
        public nint lpReserved2, hStdInput, hStdOutput, hStdError;
    }

    private struct ProcessInformation
    {
        public nint hProcess, hThread;
        public int dwProcessId, dwThreadId;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string app, StringBuilder cmd, nint pa, nint ta,
        bool inherit, uint flags, nint env, string? dir, ref StartupInfo si, out ProcessInformation pi);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    public static bool StartDetached(string exe, string args)
    {
        // cb must carry the struct's own size; every other field left zero keeps the default
        // startup behaviour.
        var si = new StartupInfo { cb = Marshal.SizeOf<StartupInfo>() };
        // CreateProcessW may write into the command-line buffer, hence a StringBuilder; quoting
        // the path keeps spaces from splitting the first argument.
        var cmd = new StringBuilder($"\"{exe}\" {args}");
        if (!CreateProcessW(exe, cmd, 0, 0, false,
                CreateBreakawayFromJob | CreateUnicodeEnvironment, 0,
                Path.GetDirectoryName(exe), ref si, out var pi))
            return false;
        // Closing these handles does not stop the child; it only drops this process's references.
        CloseHandle(pi.hThread);
        CloseHandle(pi.hProcess);
        return true;
    }
}
