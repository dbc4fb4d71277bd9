using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Protocol;

/// <summary>
/// Serves one connection of the wallet's pipe: reads requests, runs up to
/// <c>maxInFlight</c> of them at once and writes each reply, followed by its picture frames.
/// </summary>
public sealed class FrameServer(Func<WireMessage, ICollection<byte[]>, CancellationToken, Task<JsonNode>> handle, int maxInFlight)
{
    private readonly SemaphoreSlim _slots = new(maxInFlight, maxInFlight);
    private readonly SemaphoreSlim _write = new(1, 1);

    /// <summary>Returns when the other side closes the stream and every request it sent is answered.</summary>
    public async Task ServeAsync(Stream stream, CancellationToken ct)
    {
        // Work still running when the other side hangs up is cancelled: nobody is left to read it.
        using var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var running = new List<Task>();
        try
        {
            while (await Framing.ReadAsync(stream, Framing.DefaultMaxBytes, ct).ConfigureAwait(false) is { } frame)
            {
                // A frame that is not a request has no id to answer, so it is dropped.
                if (!Wire.TryRead(frame, out var message)) continue;
                await _slots.WaitAsync(ct).ConfigureAwait(false);
                running.RemoveAll(t => t.IsCompleted);
                running.Add(AnswerAsync(stream, message!, connection.Token));
            }
        }
        finally
        {
            connection.Cancel();
            await Task.WhenAll(running).ConfigureAwait(false);
        }
    }

    private async Task AnswerAsync(Stream stream, WireMessage message, CancellationToken ct)
    {
        try
        {
            var pictures = new List<byte[]>();
            JsonNode result;
            try { result = await handle(message, pictures, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                result = new JsonObject { ["ok"] = false, ["error"] = "failed", ["message"] = "The wallet could not handle this request." };
                pictures.Clear();
            }
            // The reply and its pictures go out under one lock, so no other reply comes between them.
            await _write.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await Framing.WriteAsync(stream, Wire.Response(message.Id, result), ct).ConfigureAwait(false);
                if (PictureFrames.Carries(result, pictures))
                    foreach (var part in PictureFrames.Of(message.Id, (JsonObject)result, pictures))
                        await Framing.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(part), ct).ConfigureAwait(false);
            }
            finally { _write.Release(); }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException or OperationCanceledException) { }
        finally { _slots.Release(); }
    }
}
