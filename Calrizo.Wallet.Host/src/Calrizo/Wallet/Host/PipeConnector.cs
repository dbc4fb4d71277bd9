using System.Diagnostics;
using System.IO.Pipes;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Host;

/// <summary>
/// Real transport: the named pipe, starting the wallet detached off our job if it isn't
/// already up (Chrome kills the whole job when the connect ends).
/// </summary>
internal sealed class PipeConnector : IWalletConnector
{
    public async Task<Stream?> ConnectAsync(bool startIfNeeded, CancellationToken ct)
    {
        var name = WalletPaths.PipeName();
        var pipe = await TryConnectAsync(name, TimeSpan.FromMilliseconds(400), ct).ConfigureAwait(false);
        // Without a start request, a failed first attempt returns null at once.
        if (pipe is not null || !startIfNeeded) return pipe;

        if (!StartWallet()) return null;
        // After launch, retries for up to 30 seconds: each 500 ms attempt is followed by a 250 ms
        // pause.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (DateTime.UtcNow < deadline && !ct.IsCancellationRequested)
        {
            pipe = await TryConnectAsync(name, TimeSpan.FromMilliseconds(500), ct).ConfigureAwait(false);
            if (pipe is not null) return pipe;
            await Task.Delay(250, ct).ConfigureAwait(false);
        }
        return null;
    }

    private static async Task<Stream?> TryConnectAsync(string name, TimeSpan timeout, CancellationToken ct)
    {
        // CurrentUserOnly refuses a pipe whose server belongs to another user.
        var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync((int)timeout.TotalMilliseconds, ct).ConfigureAwait(false);
            return pipe;
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    private static bool StartWallet()
    {
        // The environment variable overrides the executable beside the host.
        var exe = Environment.GetEnvironmentVariable("CALRIZO_WALLET_EXE");
        if (string.IsNullOrWhiteSpace(exe))
            exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "Calrizo.Wallet.exe" : "Calrizo.Wallet");
        if (!File.Exists(exe)) return false;

        // If the detached start fails on Windows, falls back to a shell start.
        if (OperatingSystem.IsWindows() && Native.StartDetached(exe, "--background")) return true;
        try
        {
            // Elsewhere the wallet gets stdio of its own: it must not hold or write into the
            // browser's channel, which is the host's stdin and stdout.
            var own = !OperatingSystem.IsWindows();
            var startInfo = new ProcessStartInfo(exe, "--background")
            {
                UseShellExecute = !own, RedirectStandardInput = own, RedirectStandardOutput = own, RedirectStandardError = own,
            };
            // Only the handle is disposed here; the started process keeps running.
            using var started = Process.Start(startInfo);
            return started is not null;
        }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
