using System.Diagnostics;
using System.IO;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Makes PATH-style lookups by hand and runs a command with a timeout it cannot outlast.
/// </summary>
internal sealed class SessionTools : ISessionTools
{
    /// <summary>
    /// Only asks whether a file of that name sits in some PATH entry; whether it may be executed is
    /// not checked.
    /// </summary>
    public bool Exists(string program)
    {
        string[] places = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries);
        foreach (string place in places)
        {
            try
            {
                // Entries are trimmed, so " /usr/bin" still counts as "/usr/bin".
                if (File.Exists(Path.Combine(place.Trim(), program))) return true;
            }
            catch (ArgumentException)
            {
                // A broken entry in PATH is not this question's business.
            }
        }
        return false;
    }

    public void Run(string program, string[] arguments, TimeSpan timeout)
    {
        try
        {
            var info = new ProcessStartInfo(program)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList quotes each element by itself.
            foreach (string argument in arguments)
                info.ArgumentList.Add(argument);

            using Process? process = Process.Start(info);
            // Null when no new process was started, so there is nothing to wait for or kill.
            if (process is null) return;
            // On timeout the whole tree is killed, so children the helper started do not outlive
            // the wait.
            if (!process.WaitForExit((int)timeout.TotalMilliseconds))
                process.Kill(entireProcessTree: true);
        }
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception
            or InvalidOperationException
            or IOException
            or NotSupportedException)
        {
            // No session tool, or it would not let go: the wallet stands
            // as it is.
        }
    }
}
