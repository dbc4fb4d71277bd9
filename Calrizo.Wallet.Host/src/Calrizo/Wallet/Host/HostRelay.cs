using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Host;

/// <summary>
/// The native messaging host. Chrome spawns it per connect(): it relays frames between the
/// extension's stdio and the wallet's named pipe, and alone owns wallet lifecycle.
///
/// It is a framing bridge, not a semantic proxy: every frame meant for the wallet is forwarded
/// byte-for-byte (the browser's request ids are its own).
/// </summary>
public sealed class HostRelay(Stream browserIn, Stream browserOut, IWalletConnector connector)
{
    private readonly Stream _browserIn = browserIn;
    private readonly Stream _browserOut = browserOut;
    private readonly IWalletConnector _connector = connector;
    private Stream? _wallet;
    private readonly SemaphoreSlim _writeBrowser = new(1, 1);
    private readonly SemaphoreSlim _writeWallet = new(1, 1);
    private readonly SemaphoreSlim _connect = new(1, 1);

    // id (as JSON) → (id node, request type): answered from the host if the wallet vanishes.
    private readonly ConcurrentDictionary<string, (JsonNode? Id, string Type)> _pending =
        new(StringComparer.Ordinal);

    // id (as JSON) → pictures still to come after its reply was relayed.
    private readonly ConcurrentDictionary<string, int> _pictures = new(StringComparer.Ordinal);

    public async Task RunAsync(CancellationToken ct = default)
    {
        var forwards = new List<Task>();
        while (!ct.IsCancellationRequested)
        {
            var frame = await Framing.ReadAsync(_browserIn, Framing.DefaultMaxBytes, ct).ConfigureAwait(false);
            if (frame is null) break; // extension closed the port

            // Frames without a readable id and type are dropped silently, with no reply.
            if (!Wire.TryPeek(frame, out var id, out var type)) continue;
            // Types not meant for the wallet are answered here and never reach the pipe.
            if (!Wire.FromBrowser(type))
                await AnswerAsync(id, type == "status" ? NotRunning() : Wire.Fallback(type), ct)
                    .ConfigureAwait(false);
            else
            {
                // Prunes finished forwards so the list only grows with forwards still in flight.
                forwards.RemoveAll(t => t.IsCompleted);
                forwards.Add(ForwardAsync(frame, id, type, ct));
            }
        }
        // Waits for every forward still in flight before returning, even after the extension
        // closes.
        await Task.WhenAll(forwards).ConfigureAwait(false);
        // Nobody is left to read the answers: hanging up lets the wallet cancel what still runs (and close its windows).
        if (_wallet is { } wallet) Drop(wallet);
    }

    private async Task ForwardAsync(byte[] frame, JsonNode? id, string type, CancellationToken ct)
    {
        // Registered before connecting, so a pipe failure or wallet hang-up can still answer this
        // request.
        _pending[Key(id)] = (id, type);
        Stream? wallet = null;
        try
        {
            wallet = await EnsureWalletAsync(start: true, ct).ConfigureAwait(false);
            // A null or replaced pipe means this frame was not sent; only this request gets its
            // fallback.
            if (wallet is null || wallet != _wallet)
            {
                // CancellationToken.None: the unblock must outlive the caller's cancellation,
                // or it fails fast and leaves the caller blocked until their token times out.
                if (_pending.TryRemove(Key(id), out var orphan))
                    await AnswerAsync(orphan.Id,
                        orphan.Type == "status" ? NotRunning() : Wire.Fallback(orphan.Type),
                        CancellationToken.None).ConfigureAwait(false);
                return;
            }

            // Serializes pipe writes so concurrent forwards cannot interleave frames.
            await _writeWallet.WaitAsync(ct).ConfigureAwait(false);
            try { await Framing.WriteAsync(wallet, frame, ct).ConfigureAwait(false); }
            finally { _writeWallet.Release(); }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception)
        {
            // A failed write drops the pipe and fails every pending request, not only this one.
            if (wallet is not null) Drop(wallet);
            foreach (var key in _pending.Keys.ToList())
                if (_pending.TryRemove(key, out var orphan))
                    await AnswerAsync(orphan.Id, orphan.Type == "status" ? NotRunning() : Wire.Fallback(orphan.Type),
                        CancellationToken.None).ConfigureAwait(false);
        }
    }

    private static JsonNode NotRunning() => new JsonObject
    {
        ["running"] = false,
        ["host"] = "0.1.0",
    };

    private async Task<Stream?> EnsureWalletAsync(bool start, CancellationToken ct)
    {
        // Fast path without the lock; the check is repeated under the lock so only one connect
        // runs.
        if (_wallet is not null) return _wallet;
        await _connect.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_wallet is not null) return _wallet;
            if (await _connector.ConnectAsync(start, ct).ConfigureAwait(false) is not { } pipe)
                return null;
            _wallet = pipe;
            // One reader per pipe; it owns the hang-up cleanup for that pipe.
            _ = Task.Run(() => ReadWalletAsync(pipe, ct));
            return pipe;
        }
        finally { _connect.Release(); }
    }

    private async Task ReadWalletAsync(Stream wallet, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var reply = await Framing.ReadAsync(wallet, Framing.DefaultMaxBytes, ct).ConfigureAwait(false);
                if (reply is null) break; // wallet hung up
                if (!Wire.TryPeek(reply, out var id, out var type)) continue;
                // A reply's picture frames follow it under the same id; they pass until the last
                // piece of the last picture, and none is over the browser's 1 MiB cap.
                if (type == "image")
                {
                    if (_pictures.TryGetValue(Key(id), out var left) && reply.Length <= 1024 * 1024)
                    {
                        await WriteBrowserAsync(reply, ct).ConfigureAwait(false);
                        if (LastPiece(reply))
                        {
                            if (left <= 1) _pictures.TryRemove(Key(id), out _);
                            else _pictures[Key(id)] = left - 1;
                        }
                    }
                }
                // Replies with no matching pending id are discarded.
                else if (_pending.TryRemove(Key(id), out var request))
                {
                    // Replies over 1 MiB are replaced by the request type's fallback rather than
                    // relayed.
                    if (reply.Length > 1024 * 1024)
                        await AnswerAsync(id, Wire.Fallback(request.Type), ct)
                            .ConfigureAwait(false);
                    else
                    {
                        await WriteBrowserAsync(reply, ct).ConfigureAwait(false);
                        if (PicturesOf(reply) is > 0 and var count) _pictures[Key(id)] = count;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // Runs on clean hang-up and on any read error except out-of-memory.
        Drop(wallet);
        // Wallet is gone: everything still in flight fails fast.
        foreach (var key in _pending.Keys.ToList())
            if (_pending.TryRemove(key, out var orphan))
                await AnswerAsync(orphan.Id,
                    orphan.Type == "status" ? NotRunning() : Wire.Fallback(orphan.Type),
                    CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>How many pictures a successful reply announces in its output.images.</summary>
    private static int PicturesOf(byte[] reply) =>
        JsonNode.Parse(reply)?["result"] is JsonObject result && result["ok"] is JsonValue ok
        && ok.TryGetValue<bool>(out var succeeded) && succeeded && result["output"]?["images"] is JsonArray images
            ? images.Count
            : 0;

    /// <summary>Whether a picture frame is its picture's last piece (seq + 1 == of).</summary>
    private static bool LastPiece(byte[] frame) =>
        JsonNode.Parse(frame) is JsonObject part && part["seq"] is JsonValue seq && part["of"] is JsonValue of
        && seq.TryGetValue<int>(out var at) && of.TryGetValue<int>(out var all) && at + 1 >= all;

    private void Drop(Stream wallet)
    {
        // Clears the shared pipe only if it is still this one, so a newer connection survives.
        if (ReferenceEquals(_wallet, wallet)) _wallet = null;
        wallet.Dispose();
    }

    private Task AnswerAsync(JsonNode? id, JsonNode result, CancellationToken ct) =>
        WriteBrowserAsync(Wire.Response(id, result), ct);

    private async Task WriteBrowserAsync(byte[] frame, CancellationToken ct)
    {
        // Serializes browser writes: forwards, the pipe reader and fallbacks all write here.
        await _writeBrowser.WaitAsync(ct).ConfigureAwait(false);
        try { await Framing.WriteAsync(_browserOut, frame, ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
        finally { _writeBrowser.Release(); }
    }

    /// <summary>
    /// Numeric and string ids stay distinct; for example 1 and "1" give different keys.
    /// </summary>
    private static string Key(JsonNode? id) => id?.ToJsonString() ?? "null";
}
