// A stand-in for the model services the wallet talks to, which are not reachable on these machines.
// It plays a local runtime (LM Studio, ollama, any OpenAI-compatible server: /v1/models,
// /v1/chat/completions plain and streamed, audio parts, ollama's /api/tags) and OpenRouter
// (/api/v1/models, chat and pictures at /api/v1/chat/completions, Scribe at
// /api/v1/audio/transcriptions, the sign-in page /auth and the key exchange /api/v1/auth/keys).
// It listens on 127.0.0.1 only and works every answer out of the request: a chat answer repeats
// the last user text, a choice is the one the prompt names, audio is counted in samples, a picture
// is drawn from the prompt's bytes, a cost is the tokens times the listed price.
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Calrizo.Stubs;

/// <summary>A model the stand-in lists and answers for, with its price per token and what it reads and writes.</summary>
public sealed record StubModel(string Id, decimal PromptPrice, decimal CompletionPrice, string[] Inputs, string[] Outputs);

public sealed class ModelServer : IDisposable
{
    /// <summary>Any other model name is refused with a 404, the way a runtime refuses a model it does not have.</summary>
    public static readonly IReadOnlyList<StubModel> DefaultModels =
    [
        new("stub/chat", 0.000001m, 0.000002m, ["text"], ["text"]),
        new("stub/chat:free", 0m, 0m, ["text"], ["text"]),
        new("stub/painter", 0.000003m, 0.00003m, ["text", "image"], ["image", "text"]),
        new("stub/asr", 0.0000005m, 0.000001m, ["audio"], ["text"]),
    ];

    private readonly HttpListener _listener = new();
    private Task? _loop;

    public ModelServer(IReadOnlyList<StubModel>? models = null) => Models = models ?? DefaultModels;

    public IReadOnlyList<StubModel> Models { get; }

    /// <summary>http://127.0.0.1:port/ once started.</summary>
    public Uri Address { get; private set; } = new("http://127.0.0.1/");

    /// <summary>Port 0 takes a free one.</summary>
    public ModelServer Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Address.ToString());
        _listener.Start();
        _loop = Task.Run(LoopAsync);
        return this;
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(async () =>
            {
                try { await ServeAsync(context); }
                catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
                finally { try { context.Response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { } }
            });
        }
    }

    private async Task ServeAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        JsonObject? body = null;
        if (request.HasEntityBody)
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            try { body = JsonNode.Parse(await reader.ReadToEndAsync()) as JsonObject; }
            catch (JsonException) { }
        }
        // OpenRouter wants a key for a call that costs; the listing and the sign-in need none.
        var bearer = request.Headers["Authorization"] ?? "";
        if (path is "/api/v1/chat/completions" or "/api/v1/audio/transcriptions"
            && (bearer.Length <= 7 || !bearer.StartsWith("Bearer ", StringComparison.Ordinal)))
        {
            await ErrorAsync(context, 401, "No auth credentials found");
            return;
        }
        switch (path)
        {
            case "/v1/models":
                await JsonAsync(context, 200, new JsonObject
                {
                    ["object"] = "list",
                    ["data"] = new JsonArray([.. Models.Select(m => (JsonNode)new JsonObject { ["id"] = m.Id, ["object"] = "model", ["owned_by"] = "stub" })]),
                });
                break;
            case "/api/tags":
                await JsonAsync(context, 200, new JsonObject
                {
                    ["models"] = new JsonArray([.. Models.Select(m => (JsonNode)new JsonObject { ["name"] = m.Id, ["size"] = 1_000_000L * m.Id.Length, ["details"] = new JsonObject() })]),
                });
                break;
            case "/api/v1/models":
                await JsonAsync(context, 200, new JsonObject { ["data"] = new JsonArray([.. Models.Select(Listing)]) });
                break;
            case "/v1/chat/completions" or "/api/v1/chat/completions":
                await ChatAsync(context, body, path.StartsWith("/api/", StringComparison.Ordinal));
                break;
            case "/api/v1/audio/transcriptions":
                await TranscribeAsync(context, body);
                break;
            case "/auth":
                SignIn(context);
                break;
            case "/api/v1/auth/keys":
                await KeyAsync(context, body);
                break;
            default:
                await ErrorAsync(context, 404, "no such path: " + path);
                break;
        }
    }

    private JsonNode Listing(StubModel model, int index) => new JsonObject
    {
        ["id"] = model.Id,
        ["name"] = "Stub: " + model.Id,
        ["created"] = 1_700_000_000L + index * 86_400L,
        ["context_length"] = 8192 * (index + 1),
        ["architecture"] = new JsonObject
        {
            ["input_modalities"] = new JsonArray([.. model.Inputs.Select(i => (JsonNode)i)]),
            ["output_modalities"] = new JsonArray([.. model.Outputs.Select(o => (JsonNode)o)]),
        },
        ["pricing"] = new JsonObject
        {
            ["prompt"] = model.PromptPrice.ToString(CultureInfo.InvariantCulture),
            ["completion"] = model.CompletionPrice.ToString(CultureInfo.InvariantCulture),
        },
    };

    private async Task ChatAsync(HttpListenerContext context, JsonObject? body, bool openRouter)
    {
        var name = Str(body?["model"]);
        if (Models.FirstOrDefault(m => m.Id == name) is not { } model)
        {
            await ErrorAsync(context, 404, $"model {name} not found");
            return;
        }
        // What the last user message carries: its text, the samples of any audio, the number of pictures.
        var text = new StringBuilder();
        var (samples, silent, pictures, promptChars) = (-1, false, 0, 0);
        foreach (var message in body!["messages"] as JsonArray ?? [])
        {
            var content = message?["content"];
            var parts = content is JsonArray array ? array : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = Str(content) ?? "" });
            if (Str(message?["role"]) == "user") text.Clear();
            foreach (var part in parts)
            {
                var words = Str(part?["text"]) ?? "";
                promptChars += words.Length;
                if (Str(message?["role"]) != "user") continue;
                text.Append(words);
                if (Str(part?["type"]) == "image_url") pictures++;
                if (Str(part?["input_audio"]?["data"]) is { } audio) samples = Samples(Convert.FromBase64String(audio), out silent);
            }
        }
        var said = text.ToString();
        var draws = body["modalities"] is JsonArray modalities && modalities.Any(m => Str(m) == "image");
        var answer = Answer(body, said, silent ? 0 : samples, pictures, draws);
        // An answer longer than max_tokens (four characters a token) is cut and ends with "length".
        var limit = (int?)body["max_tokens"] ?? (int?)body["max_completion_tokens"] ?? int.MaxValue / 4;
        var finish = answer.Length > limit * 4 ? "length" : "stop";
        if (finish == "length") answer = answer[..(limit * 4)];
        var (tokensIn, tokensOut) = ((promptChars + 3) / 4 + Math.Max(samples, 0) / 1600, (answer.Length + 3) / 4);
        var usage = new JsonObject { ["prompt_tokens"] = tokensIn, ["completion_tokens"] = tokensOut, ["total_tokens"] = tokensIn + tokensOut };
        if (openRouter) usage["cost"] = tokensIn * model.PromptPrice + tokensOut * model.CompletionPrice;
        JsonArray? images = draws ? [new JsonObject { ["type"] = "image_url", ["image_url"] = new JsonObject { ["url"] = "data:image/png;base64," + Convert.ToBase64String(Png(said)) } }] : null;
        if (body["stream"] is JsonValue stream && stream.TryGetValue<bool>(out var streamed) && streamed)
        {
            await StreamAsync(context, model.Id, answer, images, finish, usage);
            return;
        }
        var reply = new JsonObject { ["role"] = "assistant", ["content"] = answer };
        if (images is not null) reply["images"] = images;
        await JsonAsync(context, 200, new JsonObject
        {
            ["id"] = "stub-" + said.Length.ToString(CultureInfo.InvariantCulture),
            ["object"] = "chat.completion",
            ["model"] = model.Id,
            ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = reply, ["finish_reason"] = finish }),
            ["usage"] = usage,
        });
    }

    /// <summary>
    /// A choice schema is answered with the choice the text names last (else the first choice);
    /// the guard's statements with a chance worked out of its state; audio with what was heard;
    /// anything else with the text repeated.
    /// </summary>
    private static string Answer(JsonObject body, string said, int samples, int pictures, bool draws)
    {
        if (body["response_format"]?["json_schema"]?["schema"]?["properties"]?["answer"]?["enum"] is JsonArray choices && choices.Count > 0)
        {
            var names = choices.Select(Str).OfType<string>().ToList();
            return new JsonObject { ["answer"] = names.OrderByDescending(c => said.LastIndexOf(c, StringComparison.OrdinalIgnoreCase)).First() }.ToJsonString();
        }
        var statements = Regex.Matches(said, "\"(\\w+)\": <0\\.\\.1>");
        if (statements.Count > 0) return Judge(said, statements.Select(m => m.Groups[1].Value));
        if (samples >= 0) return Heard(samples, null);
        return (draws ? "drew: " : "echo: ") + said + (pictures > 0 ? $" [{pictures} picture(s) seen]" : "");
    }

    /// <summary>
    /// on_purpose is 1 when the request shares a word of four letters or more with the declared
    /// purpose; any other statement is 1 when the request's text holds its name.
    /// </summary>
    private static string Judge(string said, IEnumerable<string> names)
    {
        var start = said.IndexOf("<<<STATE", StringComparison.Ordinal);
        var end = said.IndexOf("STATE>>>", StringComparison.Ordinal);
        JsonNode? state = null;
        try { if (start >= 0 && end > start) state = JsonNode.Parse(said[(start + 8)..end]); }
        catch (JsonException) { }
        var request = (Str(state?["request"]?["text"]) ?? "").ToLowerInvariant();
        var purpose = (Str(state?["site"]?["declared_purpose"]) ?? "").ToLowerInvariant();
        var shared = Regex.Split(request, "\\W+").Where(w => w.Length >= 4).Intersect(Regex.Split(purpose, "\\W+")).Any();
        var answer = new JsonObject();
        foreach (var name in names)
            answer[name] = name == "on_purpose" ? (shared ? 1 : 0) : request.Contains(name.Replace('_', ' '), StringComparison.Ordinal) ? 1 : 0;
        return answer.ToJsonString();
    }

    /// <summary>What was heard; nothing in silence, the way a runtime hears nothing in it.</summary>
    private static string Heard(int samples, string? language) => samples == 0 ? "" :
        $"heard {samples} samples ({(samples / 16000.0).ToString("0.00", CultureInfo.InvariantCulture)} s)" + (language is null ? "" : " in " + language);

    private static async Task StreamAsync(HttpListenerContext context, string model, string answer, JsonArray? images, string finish, JsonObject usage)
    {
        var response = context.Response;
        response.StatusCode = 200;
        response.ContentType = "text/event-stream";
        response.SendChunked = true;
        async Task Send(JsonNode delta, string? reason, JsonObject? spent)
        {
            var chunk = new JsonObject { ["object"] = "chat.completion.chunk", ["model"] = model, ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["delta"] = delta, ["finish_reason"] = reason }) };
            if (spent is not null) chunk["usage"] = spent;
            await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("data: " + chunk.ToJsonString() + "\n\n"));
            await response.OutputStream.FlushAsync();
        }
        // A word at a time, each with the space after it, so the pieces join back to the answer.
        foreach (Match word in Regex.Matches(answer, "\\S+\\s*"))
            await Send(new JsonObject { ["content"] = word.Value }, null, null);
        if (images is not null) await Send(new JsonObject { ["images"] = images }, null, null);
        await Send(new JsonObject(), finish, usage);
        await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("data: [DONE]\n\n"));
    }

    private async Task TranscribeAsync(HttpListenerContext context, JsonObject? body)
    {
        byte[] wav;
        try { wav = Convert.FromBase64String(Str(body?["input_audio"]?["data"]) ?? ""); }
        catch (FormatException) { wav = []; }
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF")
        {
            await ErrorAsync(context, 400, "input_audio.data is not a WAV file");
            return;
        }
        var samples = Samples(wav, out var silent);
        // Scribe's price: 0.00004 a started second.
        await JsonAsync(context, 200, new JsonObject
        {
            ["text"] = Heard(silent ? 0 : samples, Str(body!["language"])),
            ["usage"] = new JsonObject { ["cost"] = Math.Ceiling(samples / 16000m) * 0.00004m },
        });
    }

    /// <summary>The sample count of a WAV file, from its fmt and data chunks; zero when it has no data chunk.
    /// Silent when every sample is zero.</summary>
    private static int Samples(byte[] wav, out bool silent)
    {
        silent = true;
        int channels = 1, bits = 16;
        for (var at = 12; at + 8 <= wav.Length;)
        {
            var id = Encoding.ASCII.GetString(wav, at, 4);
            var size = BinaryPrimitives.ReadInt32LittleEndian(wav.AsSpan(at + 4));
            if (id == "fmt " && size >= 16)
                (channels, bits) = (BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(at + 10)), BinaryPrimitives.ReadInt16LittleEndian(wav.AsSpan(at + 22)));
            if (id == "data")
            {
                silent = !wav.AsSpan(at + 8).ContainsAnyExcept((byte)0);
                return Math.Min(size, wav.Length - at - 8) / Math.Max(1, channels * bits / 8);
            }
            if (size < 0) break;
            at += 8 + size + (size & 1);
        }
        return 0;
    }

    /// <summary>
    /// The sign-in page answers at once: back to the callback with the challenge as the code, so the
    /// exchange can check the verifier against it. Only a loopback callback is followed.
    /// </summary>
    private static void SignIn(HttpListenerContext context)
    {
        var query = context.Request.QueryString;
        if (!Uri.TryCreate(query["callback_url"], UriKind.Absolute, out var callback) || !callback.IsLoopback)
        {
            context.Response.StatusCode = 400;
            return;
        }
        context.Response.Redirect(callback + "?code=" + Uri.EscapeDataString(query["code_challenge"] ?? "")
            + "&state=" + Uri.EscapeDataString(query["state"] ?? ""));
    }

    private static async Task KeyAsync(HttpListenerContext context, JsonObject? body)
    {
        var verifier = Str(body?["code_verifier"]) ?? "";
        var hash = SHA256.HashData(Encoding.ASCII.GetBytes(verifier));
        var challenge = Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        if (verifier.Length == 0 || Str(body?["code"]) != challenge)
        {
            await ErrorAsync(context, 403, "the code does not match the verifier");
            return;
        }
        await JsonAsync(context, 200, new JsonObject { ["key"] = "sk-or-stub-" + Convert.ToHexStringLower(hash)[..16] });
    }

    /// <summary>A one-row grey PNG, a pixel for each of the prompt's first 256 bytes: the same prompt draws the same picture.</summary>
    private static byte[] Png(string prompt)
    {
        var bytes = Encoding.UTF8.GetBytes(prompt.Length == 0 ? " " : prompt);
        var width = Math.Min(bytes.Length, 256);
        var row = new byte[1 + width];
        Array.Copy(bytes, 0, row, 1, width);
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, true)) zlib.Write(row);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), 1);
        header[8] = 8;
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", packed.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            var chunk = new byte[8 + data.Length];
            BinaryPrimitives.WriteInt32BigEndian(chunk, data.Length);
            Encoding.ASCII.GetBytes(type, chunk.AsSpan(4));
            data.CopyTo(chunk, 8);
            var (crc, k) = (0xFFFFFFFFu, 0);
            foreach (var b in chunk.AsSpan(4))
                for (crc ^= b, k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            png.Write(chunk);
            var tail = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
            png.Write(tail);
        }
        return png.ToArray();
    }

    private static string? Str(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    private static Task ErrorAsync(HttpListenerContext context, int status, string message) =>
        JsonAsync(context, status, new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["code"] = status } });

    private static async Task JsonAsync(HttpListenerContext context, int status, JsonObject json)
    {
        var bytes = Encoding.UTF8.GetBytes(json.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }
}
