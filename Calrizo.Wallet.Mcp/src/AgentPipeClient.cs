/*
 * Connects to the wallet agent over a local named pipe and runs request/response calls on it.
 * ConnectAsync opens the pipe, sends a hello frame and waits for a reply that has a "type" field.
 * A reply without one raises AgentPipeRefusedException, while timeouts, pipe errors and a missing
 * or unparseable reply yield null. CallDetailedAsync lets one exchange run at a time through a
 * semaphore, tags each request with a fresh id and reads frames until one carries that id. Once
 * the pipe is closed, IsDisconnected stays true, so a caller has to build a new client to
 * reconnect.
 */
using System.IO.Pipes;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Mcp;

internal sealed class AgentPipeClient : IDisposable
{
    /// <summary>
    /// Byte caps handed to Framing.ReadAsync, one for the hello reply and a larger one for each
    /// call response.
    /// </summary>
    private const int MaximumHelloResponseBytes = 262144;
    private const int MaximumResponseBytes = 8388608;
    /// <summary>
    /// Limits how many frames with someone else's id one call will skip before it gives up on the
    /// connection.
    /// </summary>
    private const int MaximumResponseFramesPerRequest = 8;

    private readonly NamedPipeClientStream _pipe;
    private readonly TimeSpan _callTimeout;
    /// <summary>
    /// Holds one write-then-read exchange at a time, so two callers never read each other's frames
    /// off the shared pipe.
    /// </summary>
    private readonly SemaphoreSlim _roundTrip = new(1, 1);
    /// <summary>
    /// Kept as an int for Interlocked and Volatile: 0 while open, 1 once Disconnect has run.
    /// </summary>
    private int _disconnected;
    /// <summary>
    /// Becomes 1 after the first matched response and only picks which message an end-of-stream
    /// failure reports.
    /// </summary>
    private int _successfulCalls;

    private AgentPipeClient(NamedPipeClientStream pipe, TimeSpan callTimeout)
    {
        _pipe = pipe;
        _callTimeout = callTimeout;
    }

    public bool IsDisconnected => Volatile.Read(ref _disconnected) != 0;

    public static async Task<AgentPipeClient?> ConnectAsync(
        string clientName,
        CancellationToken ct = default,
        McpConnectionOptions? options = null)
    {
        options ??= McpConnectionOptions.Default;
        // The stdio parent can expire on its client timeout. That clean cancellation must
        // not leave this subprocess waiting for the pipe server forever.
        var pipe = new NamedPipeClientStream(
            ".",
            options.PipeName ?? WalletPaths.McpPipeName(),
            PipeDirection.InOut,
            PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);

        try
        {
            // The connect fails either when the caller cancels or when ConnectTimeout passes; the
            // second case is handled below as "not available".
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectTimeout.CancelAfter(options.ConnectTimeout);
            await pipe.ConnectAsync(connectTimeout.Token).ConfigureAwait(false);
            var hello = new JsonObject
            {
                ["type"] = "hello",
                ["name"] = clientName,
                ["version"] = "0.1.0",
                ["executablePath"] = Environment.ProcessPath,
            };
            // Only the caller's token limits this write; HelloTimeout covers just the read that
            // follows.
            await Framing.WriteAsync(
                pipe,
                AgentPipeProtocol.Serialize(hello),
                ct).ConfigureAwait(false);

            byte[]? answer;
            JsonObject? response;
            using (var helloTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                helloTimeout.CancelAfter(options.HelloTimeout);
                answer = await Framing.ReadAsync(
                    pipe,
                    MaximumHelloResponseBytes,
                    helloTimeout.Token).ConfigureAwait(false);
                // A null frame means the server closed the pipe before replying, which is handled
                // the same way as an unparseable reply.
                response = answer is null ? null : AgentPipeProtocol.Parse(answer);
                if (response is null)
                {
                    await pipe.DisposeAsync().ConfigureAwait(false);
                    return null;
                }
                // A reply without "type" is a refusal; its "error" text, if any, becomes the
                // exception message.
                if (response["type"] is null)
                {
                    var reason = response["error"]?.GetValue<string>() ?? "The wallet refused this bridge.";
                    // Dispose errors are swallowed here so the refusal itself reaches the caller.
                    try { await pipe.DisposeAsync().ConfigureAwait(false); }
                    catch (Exception disposeError) when (disposeError is IOException or ObjectDisposedException) { }
                    throw new AgentPipeRefusedException(reason);
                }
                // The client now owns the pipe and disposes it in Disconnect.
                return new AgentPipeClient(pipe, options.CallTimeout);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation is rethrown; timeouts from the linked sources
            // fall through to the next handler and return null.
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        catch (OperationCanceledException)
        {
            // A half-open client can accept the connect but vanish before sending Hello.
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }
        catch (Exception error) when (
            error is TimeoutException or IOException or UnauthorizedAccessException or
            InvalidDataException or ObjectDisposedException)
        {
            // Wrong user, half-open or stale endpoint, or an unexpected byte stream: treat every
            // connect-phase condition as "not available" rather than crash the whole bridge.
            await pipe.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    public async Task<JsonObject> CallAsync(
        string operation,
        JsonObject arguments,
        CancellationToken ct = default)
    {
        var answer = await CallDetailedAsync(operation, arguments, ct).ConfigureAwait(false);
        return answer.Response;
    }

    /// <summary>
    /// Never throws for pipe failures. Every failure comes back as an error object plus a
    /// PipeCallFailure kind, so the caller can decide whether to reconnect; each one after the call
    /// took its turn on the pipe also ends the connection.
    /// </summary>
    public async Task<(JsonObject Response, PipeCallFailure Failure)> CallDetailedAsync(
        string operation,
        JsonObject arguments,
        CancellationToken ct = default)
    {
        var acquired = false;
        // A new id for each call, formatted as 32 hex digits without hyphens, so a reply can be
        // matched to this request alone.
        var requestId = Guid.NewGuid().ToString("N");
        try
        {
            // If this wait is cancelled, acquired is still false, so the cancel handler leaves the
            // connection open and nothing is released.
            await _roundTrip.WaitAsync(ct).ConfigureAwait(false);
            acquired = true;
            if (IsDisconnected)
            {
                return (
                    AgentPipeProtocol.Error("The wallet connection ended; reconnecting."),
                    PipeCallFailure.Closed);
            }

            var request = new JsonObject
            {
                ["type"] = "request",
                ["id"] = requestId,
                ["operation"] = operation,
                ["arguments"] = arguments.DeepClone(),
            };
            await Framing.WriteAsync(_pipe, AgentPipeProtocol.Serialize(request), ct)
                .ConfigureAwait(false);

            // A buggy/malicious single-instance endpoint could answer repeatedly with stale ids.
            // Skip unmatched frames only up to a fixed count, so no loop
            // consumes unbounded time or memory.
            for (var frame = 0; frame < MaximumResponseFramesPerRequest; frame++)
            {
                // The timeout applies to each frame separately, so a call that skips 7 stale
                // frames can wait up to 8 times _callTimeout. WaitAsync does not stop the
                // underlying read, which is one reason the timeout handler closes the pipe.
                var answer = await Framing
                    .ReadAsync(_pipe, MaximumResponseBytes, ct)
                    .WaitAsync(_callTimeout, ct)
                    .ConfigureAwait(false);
                if (answer is null)
                {
                    throw new EndOfStreamException();
                }
                var response = AgentPipeProtocol.Parse(answer)
                    ?? throw new InvalidDataException("The wallet returned an invalid response.");
                // The id must be a JSON string equal to requestId; a numeric or missing id counts
                // as a frame for another request.
                if (response["id"] is JsonValue returnedId
                    && returnedId.TryGetValue<string>(out var text)
                    && text == requestId)
                {
                    Interlocked.Exchange(ref _successfulCalls, 1);
                    // The id only matched the answer to its request; the agent does not see it.
                    response.Remove("id");
                    return (response, PipeCallFailure.None);
                }
            }
            throw new InvalidDataException("The wallet returned too many responses for other requests.");
        }
        catch (TimeoutException)
        {
            // A reply may still arrive later for this request, so the pipe is closed instead of
            // being left with a read in progress.
            Disconnect();
            return (
                AgentPipeProtocol.Error("The wallet took too long to answer. The connection was closed; try the tool again."),
                PipeCallFailure.TimedOut);
        }
        catch (OperationCanceledException)
        {
            // Cancelling after the turn was taken can stop partway through a frame, so the
            // connection is dropped; cancelling while still waiting for the turn leaves it intact.
            if (acquired) { Disconnect(); }
            return (AgentPipeProtocol.Error("The wallet call was cancelled."),
                PipeCallFailure.Cancelled);
        }
        catch (EndOfStreamException)
        {
            // Before any successful call this is reported as a plain end of connection; afterwards
            // it is described as the wallet closing an idle connection.
            Disconnect();
            return (
                AgentPipeProtocol.Error(Volatile.Read(ref _successfulCalls) == 0
                    ? "The wallet connection ended; reconnecting."
                    : "The wallet closed the idle connection; reconnecting."),
                PipeCallFailure.Closed);
        }
        catch (Exception error) when (
            error is IOException or ObjectDisposedException or InvalidDataException)
        {
            Disconnect();
            return (AgentPipeProtocol.Error("The wallet connection ended; reconnecting."),
                PipeCallFailure.Closed);
        }
        finally
        {
            if (acquired)
            {
                // Released only by the call that acquired the semaphore, so a cancelled wait never
                // raises its count.
                _roundTrip.Release();
            }
        }
    }

    private void Disconnect()
    {
        // The exchange makes this idempotent: only the first caller disposes the pipe, even when a
        // timeout and Dispose race.
        if (Interlocked.Exchange(ref _disconnected, 1) != 0) { return; }
        try { _pipe.Dispose(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// After this, a call that reaches the IsDisconnected check gets a Closed error instead of
    /// using the pipe.
    /// </summary>
    public void Dispose()
    {
        Disconnect();
        _roundTrip.Dispose();
    }
}
