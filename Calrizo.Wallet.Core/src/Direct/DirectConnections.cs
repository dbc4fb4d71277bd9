using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Engine;
using Calrizo.Wallet.Protocol;

namespace Calrizo.Wallet.Direct;

/// <summary>
/// The wallet's own connections to sites that came by a link, without the browser extension. The wallet
/// dials the site's end (the origin's host, at the link's port; TLS for an https origin) and says hello
/// with the link's session, or with its pairing key when it comes back on its own. Once the site's end
/// welcomes it, the request goes through the engine, the answer goes to the site as its grant, and the
/// site then sends a page's calls in the frames of the wallet's pipe. The key a welcome carries pairs
/// the site: it is dialled again while it is allowed, not paused, and decides on its own.
/// </summary>
public sealed class DirectConnections : IDisposable
{
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(10);

    private readonly WalletEngine _engine;
    private readonly Pairings _pairings;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    // One run per site: a new link for a site ends the run before it.
    private readonly Dictionary<string, CancellationTokenSource> _running = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _connected = new(StringComparer.Ordinal);

    /// <summary>A site connected, its connection ended, or a site was paired or unpaired.</summary>
    public event Action? Changed;

    /// <summary>How long a paired site waits before it is dialled again.</summary>
    public TimeSpan RetryAfter { get; set; } = TimeSpan.FromSeconds(30);

    public DirectConnections(WalletEngine engine, Pairings pairings)
    {
        _engine = engine;
        _pairings = pairings;
        // A site paused, revoked or blocked loses its connection at once; a paired one is dialled again
        // once it renews on its own.
        engine.SitesChanged += () =>
        {
            foreach (var (origin, connection) in _connected)
                if (!_engine.Serves(origin))
                    try { connection.Cancel(); } catch (ObjectDisposedException) { }
        };
    }

    public bool IsConnected(string origin) => _connected.ContainsKey(origin);

    /// <summary>
    /// The link handler: a link opened from the browser (handed false) or pasted (handed true). Null with
    /// the reason when the link is refused; otherwise its run, which ends with its connection, or for a
    /// paired site once it is no longer dialled again.
    /// </summary>
    public Task? Open(string? text, bool userActivation, bool handed, out string why)
    {
        if (_engine.ReadLink(text, handed, out why) is not { } link) return null;
        var hello = new JsonObject { ["type"] = "hello", ["session"] = link.Session };
        return Run(link.Origin, async ct =>
        {
            if (await ConnectAsync(link.Origin, link.Port, hello, link.Manifest.ToJsonString(),
                    c => _engine.ByLinkAsync(link, userActivation, handed, c), false, ct).ConfigureAwait(false))
                await KeepAsync(link.Origin, true, ct).ConfigureAwait(false);
        });
    }

    /// <summary>At the wallet's start: the paired sites are dialled again.</summary>
    public void Start()
    {
        foreach (var pairing in _pairings.All())
            Run(pairing.Origin, ct => KeepAsync(pairing.Origin, false, ct));
    }

    private async Task KeepAsync(string origin, bool wait, CancellationToken ct)
    {
        while (true)
        {
            if (wait) await Task.Delay(RetryAfter, ct).ConfigureAwait(false);
            wait = true;
            if (_pairings.Get(origin) is not { } pairing) return;
            if (!_engine.RenewsOnItsOwn(origin)) continue;
            var hello = new JsonObject { ["type"] = "hello", ["pairing"] = pairing.Key };
            if (!await ConnectAsync(origin, pairing.Port, hello, pairing.Manifest, c => _engine.RenewAsync(pairing, c), true, ct)
                    .ConfigureAwait(false))
                return;
        }
    }

    private Task Run(string origin, Func<CancellationToken, Task> work)
    {
        var run = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        lock (_gate)
        {
            if (_running.Remove(origin, out var before)) before.Cancel();
            _running[origin] = run;
        }
        return Task.Run(async () =>
        {
            try { await work(run.Token).ConfigureAwait(false); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                // A run ended by a newer link for the site, or by the wallet closing, did not fail.
                if (!run.IsCancellationRequested) _engine.NoteLink(origin, "failed", error.Message);
            }
            finally { lock (_gate) if (_running.GetValueOrDefault(origin) == run) _running.Remove(origin); }
        });
    }

    /// <summary>
    /// One connection. True when it was made and has ended, or the site's end could not be reached: worth
    /// another try for a paired site. False when the site's end refused the wallet or nothing was granted.
    /// </summary>
    private async Task<bool> ConnectAsync(string origin, int port, JsonObject hello, string manifest,
        Func<CancellationToken, Task<JsonNode>> ask, bool renewal, CancellationToken ct)
    {
        var host = new Uri(origin).Host;
        using var tcp = new TcpClient();
        Stream stream = Stream.Null;
        try
        {
            JsonObject? welcome;
            try
            {
                using var dial = CancellationTokenSource.CreateLinkedTokenSource(ct);
                dial.CancelAfter(AnswerWithin);
                await tcp.ConnectAsync(host, port, dial.Token).ConfigureAwait(false);
                stream = tcp.GetStream();
                // Origins lets plain http through for this computer only; any other site is reached over TLS.
                if (origin.StartsWith("https:", StringComparison.Ordinal))
                {
                    var tls = new SslStream(stream);
                    stream = tls;
                    await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, dial.Token)
                        .ConfigureAwait(false);
                }
                await Framing.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(hello), dial.Token).ConfigureAwait(false);
                welcome = await Framing.ReadAsync(stream, 64 * 1024, dial.Token).ConfigureAwait(false) is { } frame
                    ? JsonNode.Parse(frame) as JsonObject : null;
            }
            catch (Exception error) when (error is SocketException or IOException or AuthenticationException or JsonException
                                              or OperationCanceledException && !ct.IsCancellationRequested)
            {
                // A paired site that is away is tried again quietly; a link the visitor opened is written down.
                if (!renewal) _engine.NoteLink(origin, "failed", "the site's end did not answer: " + error.Message);
                return true;
            }
            if (Text(welcome?["type"]) != "welcome")
            {
                _engine.NoteLink(origin, "error", Text(welcome?["message"]) ?? "the site's end did not take the wallet");
                // A site's end that no longer knows the pairing key has unpaired the wallet.
                if (renewal) { _pairings.Remove(origin); Changed?.Invoke(); }
                return false;
            }

            var grant = await ask(ct).ConfigureAwait(false);
            var result = new JsonObject { ["type"] = "grant", ["result"] = grant.DeepClone() };
            await Framing.WriteAsync(stream, JsonSerializer.SerializeToUtf8Bytes(result), ct).ConfigureAwait(false);
            // Declined, unanswered or held back: the engine wrote down why, and the connection ends here.
            if ((grant as JsonObject)?["session"] is null) return false;
            if (Text(welcome!["pairing"]) is { Length: > 0 } key)
                _pairings.Set(new Pairing(origin, port, key, manifest, DateTimeOffset.UtcNow));

            var connection = CancellationTokenSource.CreateLinkedTokenSource(ct);
            _connected[origin] = connection;
            Changed?.Invoke();
            _engine.NoteLink(origin, "connected", renewal ? "reconnected on its own" : null);
            try
            {
                // Only what a page sends under its grant; a site's end opens no panel and no window.
                await new FrameServer((message, pictures, c) => message.Type is "call" or "release" or "status"
                        ? _engine.HandleAsync(message with { Origin = origin, UserActivation = false }, c, pictures)
                        : Task.FromResult(Wire.Fallback(message.Type)), 4)
                    .ServeAsync(stream, connection.Token).ConfigureAwait(false);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or OperationCanceledException) { }
            finally
            {
                _connected.TryRemove(new KeyValuePair<string, CancellationTokenSource>(origin, connection));
                connection.Dispose();
                Changed?.Invoke();
                _engine.NoteLink(origin, "closed", null);
            }
            // A wallet that is closing is not a site to dial again.
            ct.ThrowIfCancellationRequested();
            return true;
        }
        finally { await stream.DisposeAsync().ConfigureAwait(false); }
    }

    private static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public void Dispose() => _stop.Cancel();
}
