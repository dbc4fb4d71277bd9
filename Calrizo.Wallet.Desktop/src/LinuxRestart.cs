using System.ComponentModel;
using System.Diagnostics;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Starts the wallet again once this process has exited, so an in-place
/// update comes back up from the newly installed files.
/// </summary>
internal static class LinuxRestart
{
    /// <summary>
    /// Spawns a detached shell that waits for <paramref name="processId"/> to
    /// be gone and then starts <c>current/Calrizo.Wallet</c> again — through
    /// <c>setsid</c> when it is available, so the new process does not share
    /// this one's session.
    /// </summary>
    public static void StartDetached(string installRoot, int processId)
    {
        if (!OperatingSystem.IsLinux())
            return;

        string app = Path.Combine(installRoot, "current", "Calrizo.Wallet");
        // kill -0 only tests whether the process exists. The loop polls every 0.2 s, and exec then
        // replaces the shell with the wallet. The id is an int, so it needs no quoting.
        string script = "while kill -0 " + processId + " 2>/dev/null; do sleep 0.2; done; exec "
            + ShellQuote(app);

        // Without setsid the shell is started directly and stays in this process's session.
        string? setsid = File.Exists("/usr/bin/setsid")
            ? "/usr/bin/setsid"
            : File.Exists("/bin/setsid")
                ? "/bin/setsid"
                : null;
        ProcessStartInfo psi = setsid != null
            ? new ProcessStartInfo(setsid)
            : new ProcessStartInfo("/bin/sh");
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        if (setsid != null)
        {
            // setsid runs the shell, which then takes "-c" and the script.
            psi.ArgumentList.Add("/bin/sh");
        }
        psi.ArgumentList.Add("-c");
        psi.ArgumentList.Add(script);

        try
        {
            using Process? child = Process.Start(psi);
        }
        catch (Exception error) when (error is InvalidOperationException or Win32Exception or IOException)
        {
            // The relaunch is a convenience after the replace; if the shell
            // cannot be started, the app is left closed.
        }
    }

    /// <summary>
    /// The text is wrapped in single quotes, and each quote inside becomes '\'' ("it's" becomes
    /// 'it'\''s'), so the shell takes the path literally.
    /// </summary>
    internal static string ShellQuote(string text) =>
        "'" + text.Replace("'", "'\\''", StringComparison.Ordinal) + "'";
}
