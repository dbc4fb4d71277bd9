/*
 * Runs the Linux updater end to end against its real feed and checks the result. It checks for a
 * newer version, downloads and unpacks it, and applies it. The wallet restart is replaced by
 * running the new build with --version, and the output and any failures are collected in two
 * lists. The test passes only when exactly one restart reported output containing the new version
 * and nothing failed.
 */
using System.Diagnostics;

namespace Calrizo.Wallet.Desktop;

/// The isolated test's path through the updater: unpack a real package, move the link, and
/// run the new wallet to show it is correct
internal static class SelfUpdateTest
{
    public static int Run()
    {
        var restarted = new List<string>();
        var failures = new List<string>();
        // StartRestarted is replaced so that applying the update runs current/Calrizo.Wallet with
        // --version instead of starting the wallet.
        var options = LinuxUpdateOptions.ForThisUser() with
        {
            StartRestarted = (installRoot, _) => RestartedVersion(Path.Combine(installRoot, "current", "Calrizo.Wallet"), restarted, failures),
        };
        var engine = new LinuxUpdateEngine(options);
        try
        {
            // One 10-minute token covers both the check and the download.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            Console.WriteLine("can update itself: " + (engine.CanUpdateItself ? "yes" : "no"));
            if (!engine.CanUpdateItself)
            {
                Console.Error.WriteLine("This copy is not installed under AgentWallet/versions, so there is nothing to update.");
                // A copy outside the versioned install layout exits with 1 before any network
                // request.
                return 1;
            }
            Console.WriteLine("check: looking at " + options.FeedBase + "/latest.json");
            var newVersion = engine.CheckAsync(timeout.Token).GetAwaiter().GetResult();
            // No newer version counts as success, with exit code 0.
            if (newVersion is null) { Console.WriteLine("check: this is the newest version"); return 0; }
            Console.WriteLine("check: version " + newVersion + " is available");
            var last = -1;
            engine.DownloadAsync(percent =>
            {
                // Prints only when the percentage changes; last starts at -1 so the first report,
                // even 0, is printed.
                if (percent != last) { last = percent; Console.WriteLine("download: " + percent + "%"); }
            }, timeout.Token).GetAwaiter().GetResult();
            Console.WriteLine("download: checked and unpacked");
            engine.ApplyAndRestart();
            // The link target of the install's current folder is printed; "?" is shown when it is
            // not a link.
            var current = new DirectoryInfo(LinuxInstall.Current(options.DataRoot)).LinkTarget;
            Console.WriteLine("apply: current points at " + (current ?? "?"));
            foreach (var line in restarted) Console.WriteLine("restarted: " + line);
            foreach (var line in failures) Console.Error.WriteLine("self-update-test: " + line);
            // For example, with new version 1.2.3, restarted = ["1.2.3"] and no failures pass. No
            // restart, two restarts, other output, or any failure exits with 1.
            if (restarted.Count != 1 || !restarted[0].Contains(newVersion, StringComparison.Ordinal) || failures.Count > 0)
            {
                Console.Error.WriteLine("self-update-test: the restarted program did not report version " + newVersion + ".");
                return 1;
            }
            Console.WriteLine("self-update-test: ok");
            return 0;
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            Console.Error.WriteLine("self-update-test: " + error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }

    private static void RestartedVersion(string wallet, List<string> restarted, List<string> failures)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(wallet)
            {
                ArgumentList = { "--version" }, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            });
            if (process is null) throw new InvalidOperationException("the restarted wallet did not start");
            // Standard output is read to its end before waiting, and the trimmed text is what gets
            // compared with the new version.
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit(30000);
            // A non-zero exit code is recorded as a failure, but the output is still added to
            // restarted.
            if (process.ExitCode != 0) failures.Add("the restarted wallet ended with code " + process.ExitCode);
            restarted.Add(output);
        }
        catch (Exception error) when (error is IOException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            // Start and I/O errors are recorded as failures instead of escaping into the update
            // engine.
            failures.Add("the restarted wallet could not be started: " + error.Message);
        }
    }
}
