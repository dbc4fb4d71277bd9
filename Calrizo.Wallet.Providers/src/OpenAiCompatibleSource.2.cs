using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// A text source over a chat endpoint the user asked for: Ollama or LM Studio running here, or
/// any server offering the OpenAI-compatible chat API.
/// </summary>
public sealed class OpenAiCompatibleSource : ITextSource, IStreamingTextSource, ILiveness, ITextSourceWarmable
{
    /// <summary>
    /// This is the upper limit on max_tokens for any single request, including the fourfold retry.
    /// </summary>
    private const int MaxLocalTokens = 32768;
    private readonly HttpClient _http;
    private readonly string _kind;
    private readonly Uri _base;
    private readonly bool _loopback;
    private readonly string _displayModel;

    // Set when the runtime refused the JSON schema and the words were asked for instead. An
    // Ollama build whose grammar engine rejects the format has no reason to accept the next
    // request any better, and every answer it could not force otherwise costs a second run.
    private volatile bool _schemaBlocked;

    public OpenAiCompatibleSource(string kind, string model, string label, string endpoint, HttpClient http,
        string? sourceId = null)
    {
        _kind = kind;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        _http = http;
        var given = endpoint?.Trim();
        // A blank endpoint for a kind other than lmstudio or ollama falls back to "". That fails
        // the check below and throws ArgumentException.
        var raw = given is { Length: > 0 } ? given : DefaultEndpoint(kind);
        if (kind.Equals("ollama", StringComparison.OrdinalIgnoreCase) && !raw.TrimEnd('/').EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw.TrimEnd('/') + "/v1";
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ArgumentException("The endpoint must be an absolute http or https URL.", nameof(endpoint));
        }
        _loopback = IsLoopback(uri.Host);
        // The trailing slash is needed so that new Uri(_base, "chat/completions") adds a segment.
        // Without it, ".../v1" plus "chat/completions" would replace "v1" and give
        // ".../chat/completions".
        _base = new Uri(raw.TrimEnd('/') + "/", UriKind.Absolute);
        Label = SourceLabels.Clean(label) ?? _displayModel;
    }

    public static string DefaultEndpoint(string kind) => kind switch
    {
        "lmstudio" => "http://127.0.0.1:1234/v1",
        "ollama" => "http://127.0.0.1:11434",
        _ => "",
    };

    public string Model { get; }
    public string? Label { get; }

    /// <summary>The address this speaks to, with no trailing slash. Shown to the user: it is where the text goes.</summary>
    public string Endpoint => _base.ToString().TrimEnd('/');

    public string Id => MakeId(_kind, Model, Endpoint, "text.generate");

    public static string MakeId(string kind, string model, string endpoint, string skill = "text.generate")
        => SourceIds.OpenAiCompatible(kind, model, endpoint, skill);

    public static bool IsLoopback(string host)
    {
        // "localhost" is matched by name because it is not an IP literal and TryParse rejects it.
        // Other host names are never resolved, so they count as not loopback.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        if (!IPAddress.TryParse(host, out var ip)) return false;
        if (IPAddress.IsLoopback(ip)) return true;
        // ::ffff:127.0.0.1 is loopback as well.
        return ip.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(ip.MapToIPv4());
    }
    /// <summary>The runtime's name: what the user started, in its own words.</summary>
    public string RuntimeName => LocalRuntimes.Name(_kind, Endpoint);

    public string Name => (Label ?? Model) + " · " + (_loopback ? "this computer" : DisplayAuthority(_base));

    public string Runs => _loopback ? "this-device" : "another computer (" + _base.IdnHost + ")";

    public string ProviderKind => _loopback ? "local-model" : "home-server";

    /// <summary>指さした先の言語は知らない。黙って「日本語と英語」と言うことはしない。</summary>
    public IReadOnlyList<string>? Languages => null;

    public bool Paid => false;

    public bool? Up { get; set; }

    /// <summary>
    /// What the endpoint actually offers, asked of it.
    /// </summary>
    public bool? Listed { get; set; }

    /// <summary>Why this source cannot say an answer, if something already knows. Set from outside: e.g. the bundled model is still missing after a download.</summary>
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// Broken outranks NeedsChoice, which outranks Ready. Up does not change the state; it only
    /// changes the wording in StateText.
    /// </summary>
    public SourceState State => !string.IsNullOrWhiteSpace(UnavailableReason) ? SourceState.Broken
        : string.IsNullOrWhiteSpace(Model) || Listed == false ? SourceState.NeedsChoice
        : SourceState.Ready;

    public string StateText => State switch
    {
        SourceState.Broken =>
            $"unavailable: {UnavailableReason}",
        SourceState.NeedsChoice =>
            string.IsNullOrWhiteSpace(Model) ? "no model chosen yet" : $"{RuntimeName} does not offer {Model}",
        _ when Up == false =>
            $"{(_loopback ? RuntimeName : "another computer (" + _base.IdnHost + ")")} is not running",
        _ when Up == true =>
            _loopback ? $"ready · {RuntimeName}" : $"ready on another computer ({_base.IdnHost})",
        _ => $"ready when {RuntimeName} runs",
    };

    /// <summary>Marks this source broken, with the reason that will be shown. Re-marking with an empty reason clears it.</summary>
    internal void MarkUnavailable(string reason) => UnavailableReason = reason;

    /// <summary>Clears a reason set by <see cref="MarkUnavailable"/>. No-op if none was set.</summary>
    internal void MarkAvailable() => UnavailableReason = null;

    private static string DisplayAuthority(Uri uri)
    {
        var host = uri.IdnHost;
        // An IPv6 host is bracketed so a following port stays readable, for example
        // "[fe80::1]:8080". A host already in brackets is left as is.
        if (host.Contains(':', StringComparison.Ordinal) && !host.StartsWith("[", StringComparison.Ordinal))
        {
            host = "[" + host + "]";
        }
        return host + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
    }

    public decimal EstimateCost(TextRequest request) => decimal.Zero;

    public async Task WarmAsync(string language, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new InvalidOperationException("no model chosen in the settings");
        }
        // Only a runtime on this computer is warmed. Another machine is left alone and its load
        // time is not waited for.
        if (!_loopback)
        {
            return;
        }
        var request = new TextRequest([new ChatMessage("user", "Reply with one short word: ready.")],
            24, 0.0, language, null);
        var (body, _, finish) = await ChatAsync(request, useSchema: false, tokenFactor: 1, ct).ConfigureAwait(false);
        var answer = AnswerOf(request, ChatCompletions.First(body)?["message"]);
        // Running out of length counts as warm here. The 24-token budget can be spent on hidden
        // reasoning, yet the model was still loaded and answered.
        if (answer.Length == 0 && finish != "length")
        {
            throw new InvalidOperationException($"{RuntimeName} answered nothing to the warm-up request");
        }
    }

    public async Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new InvalidOperationException("no model chosen in the settings");
        }
        var watch = Stopwatch.StartNew();
        // 一度拒んだ所は二度と同じ形を試さない。
        var (body, tokens, finish) = await ChatAsync(request, useSchema: !_schemaBlocked, tokenFactor: 1, ct).ConfigureAwait(false);
        var message = ChatCompletions.First(body)?["message"];
        // 推論器は隠れた思考を reasoning と呼ぶものと reasoning_content と呼ぶものがある。
        var reasoning = ChatCompletions.Str(message?["reasoning_content"]) ?? ChatCompletions.Str(message?["reasoning"]);
        var content = AnswerOf(request, message);
        if (content.Length == 0 && finish == "length" && !string.IsNullOrEmpty(reasoning))
        {
            if (Paid)
            {
                throw new InvalidOperationException($"{RuntimeName} spent all its tokens on hidden reasoning; raise maxTokens");
            }
            // The hidden reasoning took the whole allowance: ask once more with four times as much.
            var (againBody, againTokens, againFinish) = await ChatAsync(request, useSchema: !_schemaBlocked, tokenFactor: 4, ct).ConfigureAwait(false);
            message = ChatCompletions.First(againBody)?["message"];
            content = AnswerOf(request, message);
            // Both runs are billed as one answer, so their token counts are summed: 300+900 in and
            // 512+2048 out gives 1200 and 2560.
            tokens = (tokens.Input + againTokens.Input, tokens.Output + againTokens.Output);
            if (content.Length == 0 && againFinish == "length")
            {
                if (!string.IsNullOrEmpty(ChatCompletions.Str(message?["reasoning_content"])))
                {
                    throw new InvalidOperationException($"{RuntimeName} spent all its tokens on hidden reasoning; raise maxTokens");
                }
            }
        }
        // With choices, an empty result means the model's words held no allowed choice, not that
        // it said nothing.
        if (content.Length == 0)
        {
            var reason = request.Choices is null
                ? $"{RuntimeName} answered nothing"
                : $"{RuntimeName} did not answer with one of the choices";
            throw new TextSourceException(reason, 0m, true, true, null);
        }
        return new TextAnswer(content, 0, tokens.Input, tokens.Output,
            $"{RuntimeName} · {Model} · {watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
    }

    public async Task<TextAnswer> GenerateStreamAsync(TextRequest request, Action<string> onText, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new InvalidOperationException("no model chosen in the settings");
        }
        // With choices the full request is made and its text passed to onText once, so callers
        // still receive the answer through the callback.
        if (request.Choices is not null)
        {
            // A choice is only known once the whole answer is in, so it is not streamed.
            var whole = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(whole.Text);
            return whole;
        }
        var watch = Stopwatch.StartNew();
        // A stream is only ever built without a schema, because the choices case returned above.
        var body = Body(request, useSchema: false, tokenFactor: 1);
        body["stream"] = true;
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
            { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        using var res = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{RuntimeName} answered HTTP {((int)res.StatusCode).ToString(CultureInfo.InvariantCulture)}");
        }
        var streamed = await ChatStream.ReadAsync(res, onText, ct).ConfigureAwait(false);
        var content = Calrizo.Wallet.Sources.Texts.CleanAnswer(streamed.Text);
        // Running out on reasoning falls back to the non-streamed path. That path can retry with
        // four times the tokens, and its whole answer is then handed to onText in one piece.
        if (content.Length == 0 && streamed.Finish == "length" && streamed.Reasoning.Length > 0)
        {
            // The stream ran out on hidden reasoning: fall back to the request that can ask again.
            var again = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(again.Text);
            return again;
        }
        if (content.Length == 0)
        {
            throw new TextSourceException($"{RuntimeName} answered nothing", 0m, true, true, null);
        }
        var tokens = ChatCompletions.Tokens(streamed.Usage);
        return new TextAnswer(content, 0, tokens.Item1, tokens.Item2,
            $"{RuntimeName} · {Model} · {watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
    }

    /// <summary>If the model said an allowed choice inside a longer answer, that is the answer.</summary>
    private static string AnswerOf(TextRequest request, JsonNode? message)
    {
        if (request.Choices is not null)
        {
            return ChatCompletions.ExtractChoice(message, request.Choices) ?? "";
        }
        return Calrizo.Wallet.Sources.Texts.CleanAnswer(ChatCompletions.Str(message?["content"]) ?? "");
    }

    private async Task<(JsonNode Body, (int Input, int Output) Tokens, string? Finish)> ChatAsync(TextRequest request, bool useSchema, int tokenFactor, CancellationToken ct, int attempt = 0)
    {
        var bodyText = Body(request, useSchema, tokenFactor).ToJsonString();
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
            { Content = new StringContent(bodyText, Encoding.UTF8, "application/json") };
        using var res = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // The body is read, up to 4 MiB, before the status is checked. The status line alone
        // decides between the schema retry and the error, so the text is only used on success.
        var text = await BoundedHttp.ReadJsonAsync(res, ct, 4 * 1024 * 1024).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            // The runtime refused the schema: ask for the words instead, once.
            if (request.Choices is not null && useSchema && res.StatusCode == HttpStatusCode.BadRequest && attempt == 0)
            {
                _schemaBlocked = true;
                // Retries at most once: the second call passes attempt 1 and no schema, so it can
                // never come back here. The flag stays set for the life of this instance, so later
                // choice requests go straight to the written instruction.
                return await ChatAsync(request, useSchema: false, tokenFactor, ct, attempt: 1).ConfigureAwait(false);
            }
            throw new HttpRequestException($"{RuntimeName} answered HTTP {((int)res.StatusCode).ToString(CultureInfo.InvariantCulture)}");
        }
        JsonNode? json;
        try { json = JsonNode.Parse(text); }
        catch (JsonException) { throw new HttpRequestException($"{RuntimeName} answered something that is not JSON"); }
        // The finish reason comes from the first choice. "length" is what the callers check to
        // tell running out of tokens from an empty answer.
        return (json!, ChatCompletions.Tokens(json?["usage"]), ChatCompletions.Str(ChatCompletions.First(json)?["finish_reason"]));
    }

    private JsonObject Body(TextRequest request, bool useSchema, int tokenFactor)
    {
        var messages = new JsonArray();
        foreach (var m in request.Messages)
        {
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });
        }
        // The instruction is added only when no schema is sent, so the model never gets both the
        // schema and the written choice list.
        if (request.Choices is not null && !useSchema)
        {
            // Without a schema, the allowed choice words are given as an instruction.
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = Calrizo.Wallet.Sources.Texts.ChoicesInstruction(request.Choices) });
        }
        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = messages,
            ["max_tokens"] = Math.Min(request.MaxTokens * tokenFactor, MaxLocalTokens),
            ["temperature"] = request.Temperature,
            ["stream"] = false,
        };
        // Ollama's OpenAI layer rejects response_format for some builds.
        if (useSchema && request.Choices is not null)
        {
            body["response_format"] = ChatCompletions.ChoiceSchema(request.Choices);
        }
        return body;
    }
}
