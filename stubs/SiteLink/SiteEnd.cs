// Stands in for a site's own end of the wallet's link connection (README, "Connect a site by link"): the
// server of a site that gives its visitors a talnebex: link, so a wallet without the browser extension
// can connect. It listens on 127.0.0.1 only. For a manifest it makes a link with a fresh session and the
// check code its page would show beside it; it takes the wallet's hello with a session it gave (once) or
// a pairing key it gave, answers with a welcome that carries a new key for a session, reads the grant the
// wallet sends, and then holds the connection to send the calls a page would make under that grant. It
// writes the frames and the check code out itself, as a site would, without the wallet's library.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Calrizo.Stubs;

public sealed class SiteEnd : IDisposable
{
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly ConcurrentDictionary<string, bool> _sessions = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, bool> _keys = new(StringComparer.Ordinal);
    private readonly Channel<SiteConnection> _connections = Channel.CreateUnbounded<SiteConnection>();
    private readonly CancellationTokenSource _stop = new();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The site's origin: this computer, at the stand-in's port.</summary>
    public string Origin => "http://127.0.0.1:" + Port;

    public SiteEnd Start()
    {
        _listener.Start();
        _ = AcceptAsync();
        return this;
    }

    /// <summary>A link for this manifest, with a session of its own, and the check code the page shows.</summary>
    public (string Link, string Code) NewLink(JsonObject manifest)
    {
        var session = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18)).Replace('+', '-').Replace('/', '_');
        _sessions[session] = true;
        return ("talnebex://connect?origin=" + Uri.EscapeDataString(Origin) + "&port=" + Port + "&session=" + session
                + "&manifest=" + Uri.EscapeDataString(manifest.ToJsonString()), Code(session));
    }

    /// <summary>The code both the page and the wallet show: four characters from the hash of the session.</summary>
    public static string Code(string session)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("CALRIZO-CHECK-1:" + session));
        return new string(hash.Take(4).Select(b => Alphabet[b % Alphabet.Length]).ToArray());
    }

    /// <summary>The next wallet that said hello and sent its grant.</summary>
    public Task<SiteConnection> NextAsync(CancellationToken ct = default) => _connections.Reader.ReadAsync(ct).AsTask();

    /// <summary>The site forgets the keys it gave: a paired wallet that comes back is refused.</summary>
    public void Forget() => _keys.Clear();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception) { return; }
            _ = GreetAsync(client);
        }
    }

    private async Task GreetAsync(TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var hello = await Frames.ReadAsync(stream);
            var session = (string?)hello?["session"];
            var key = (string?)hello?["pairing"];
            // A session is good once; a key until the site forgets it.
            var known = session != null ? _sessions.TryRemove(session, out _) : key != null && _keys.ContainsKey(key);
            if (!known)
            {
                await Frames.WriteAsync(stream, new JsonObject { ["type"] = "refused", ["message"] = "this site does not know that link" });
                client.Dispose();
                return;
            }
            var welcome = new JsonObject { ["type"] = "welcome" };
            if (session != null)
            {
                var newPairingKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                _keys[newPairingKey] = true;
                welcome["pairing"] = newPairingKey;
            }
            await Frames.WriteAsync(stream, welcome);
            var grant = (await Frames.ReadAsync(stream))?["result"] as JsonObject;
            _connections.Writer.TryWrite(new SiteConnection(client, stream, grant, session == null));
        }
        catch (Exception error) when (error is IOException or System.Text.Json.JsonException) { client.Dispose(); }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}

/// <summary>One wallet's connection, as the site holds it: the grant it sent, and the page's calls under it.</summary>
public sealed class SiteConnection(TcpClient client, Stream stream, JsonObject? grant, bool renewed) : IDisposable
{
    private int _id;

    /// <summary>What the wallet granted ({ok, session, skills, ...}), or its refusal.</summary>
    public JsonObject? Grant => grant;

    /// <summary>The wallet came back with its pairing key rather than a link's session.</summary>
    public bool Renewed => renewed;

    /// <summary>A page's message under the grant ("call", "release", "status"); the wallet's result.</summary>
    public async Task<JsonObject?> SendAsync(string type, JsonObject payload)
    {
        var id = Interlocked.Increment(ref _id);
        await Frames.WriteAsync(stream, new JsonObject { ["id"] = id, ["type"] = type, ["payload"] = payload });
        // Picture frames that follow a reply are passed over.
        while (await Frames.ReadAsync(stream) is { } frame)
            if ((string?)frame["type"] == "response" && (int?)frame["id"] == id) return frame["result"] as JsonObject;
        return null;
    }

    /// <summary>Returns when the wallet ends the connection.</summary>
    public async Task EndedAsync()
    {
        try { while (await Frames.ReadAsync(stream) is not null) { } }
        catch (IOException) { }
    }

    public void Dispose() => client.Dispose();
}

/// <summary>The wallet's frames: a 4-byte little-endian length, then UTF-8 JSON.</summary>
internal static class Frames
{
    public static async Task<JsonNode?> ReadAsync(Stream stream)
    {
        var header = new byte[4];
        if (await stream.ReadAtLeastAsync(header, 4, false) < 4) return null;
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
        await stream.ReadExactlyAsync(body);
        return JsonNode.Parse(body);
    }

    public static async Task WriteAsync(Stream stream, JsonObject message)
    {
        var body = Encoding.UTF8.GetBytes(message.ToJsonString());
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame);
    }
}
