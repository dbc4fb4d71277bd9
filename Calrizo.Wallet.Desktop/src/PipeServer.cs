/*
 * Serves wallet requests over a named pipe restricted to the current user. Start runs an accept
 * loop in the background. Each connection gets a fresh server stream and is handed to its own
 * task, so a slow client does not hold up new connections. Within a connection, FrameServer passes
 * each framed message to HandleAsync. That method answers "link" itself through the supplied
 * callback and forwards every other type to the WalletEngine. Dispose cancels the shared token,
 * which ends the accept loop and is passed to every connection being served.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Desktop;

/// Serves the relay over the named pipe
internal sealed class PipeServer : IDisposable
{
    private readonly WalletEngine _engine;
    private readonly Action<string, bool> _openLink;
    private readonly CancellationTokenSource _stop = new();

    public PipeServer(WalletEngine engine, Action<string, bool> openLink) { _engine = engine; _openLink = openLink; }

    /// <summary>
    /// Exceptions other than OutOfMemoryException that escape the loop are written to the error log
    /// instead of being lost on the background task.
    /// </summary>
    public void Start() => Task.Run(async () => { try { await AcceptLoopAsync().ConfigureAwait(false); } catch (Exception error) when (error is not OutOfMemoryException) { ErrorLog.Write(WalletPaths.Home, error); } });

    private async Task AcceptLoopAsync()
    {
        var name = WalletPaths.PipeName();
        // The socket folder is prepared once, before the first server stream is created.
        WalletPaths.PrepareSocketFolder(name);
        while (!_stop.IsCancellationRequested)
        {
            // MaxAllowedServerInstances lets a new waiting stream exist while earlier connections
            // are still being served on their own tasks.
            var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
            // Called after each new server stream is created, so each one has its endpoint
            // narrowed.
            WalletPaths.CloseSocketToOtherUsers(name);
            try
            {
                await pipe.WaitForConnectionAsync(_stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from Dispose ends the loop; the unconnected stream is disposed
                // first.
                await pipe.DisposeAsync().ConfigureAwait(false);
                return;
            }
            catch (IOException)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                // After an I/O failure while waiting, the stream is dropped and the loop retries
                // after 200 ms instead of spinning.
                await Task.Delay(200).ConfigureAwait(false);
                continue;
            }
            // The stream is owned by this task from here on; ServeAsync disposes it.
            _ = Task.Run(async () => { try { await ServeAsync(pipe).ConfigureAwait(false); } catch (Exception error) when (error is not OutOfMemoryException) { ErrorLog.Write(WalletPaths.Home, error); } });
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        try
        {
            await new FrameServer(HandleAsync, 16).ServeAsync(pipe, _stop.Token).ConfigureAwait(false);
        }
        finally
        {
            // The stream is disposed whether the frame loop ends normally, is cancelled, or
            // throws.
            await pipe.DisposeAsync().ConfigureAwait(false);
        }
    }

    private Task<JsonNode> HandleAsync(WireMessage message, ICollection<byte[]> pictures, CancellationToken ct)
    {
        if (message.Type == "link")
        {
            // A missing or non-string "url" passes null to the callback, and the user-activation
            // flag from the message is passed along unchanged.
            _openLink(message.Payload["url"] is JsonValue value && value.TryGetValue<string>(out var link) ? link : null, message.UserActivation);
            // The reply says accepted even when the url was null.
            return Task.FromResult<JsonNode>(new JsonObject { ["accepted"] = true });
        }
        return _engine.HandleAsync(message, ct, pictures);
    }

    public void Dispose() => _stop.Cancel();
}
