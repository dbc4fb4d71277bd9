/*
 * Connects the wallet's text-source interfaces to any HTTP server that speaks the chat-completions
 * protocol. The constructor normalises the endpoint and decides whether the host is loopback, and
 * that flag drives the names, labels and state texts. Buffered generation builds a request in
 * Body, posts it in ChatAsync, and checks the answer in GenerateAsync, which retries once with a
 * larger budget when hidden reasoning used up all the tokens. Streaming posts the same body with
 * the stream flag set, but falls back to the buffered path for choice requests or exhausted
 * reasoning. _schemaBlocked is shared across calls: after a server rejects the choice schema,
 * later choice requests carry a system instruction instead.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

// Ollama, LM Studio or any server that speaks the OpenAI chat-completions API.
public sealed class OpenAiCompatibleSource : ITextSource, IStreamingTextSource, ILiveness, ILoadCheck, ITextSourceWarmable
{
    /// <summary>
    /// Upper bound on max_tokens. For example, MaxTokens 10000 on the fourfold retry gives 40000,
    /// which is cut to 32768.
    /// </summary>
    const int MaxLocalTokens = 32768;

    readonly HttpClient _http;
    readonly string _kind;
    readonly Uri _base;
    readonly bool _loopback;
    readonly string _displayModel;
    /// <summary>
    /// Set by ChatAsync and read by any later or concurrent call, hence volatile. Nothing in this
    /// class clears it once it is true.
    /// </summary>
    volatile bool _schemaBlocked;

    public OpenAiCompatibleSource(string kind, string model, string label, string endpoint, HttpClient http, string sourceId = null)
    {
        _kind = kind;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        _http = http;
        var raw = endpoint?.Trim();
        // A null or blank endpoint falls back to the kind's default. An unknown kind defaults to
        // "", so the URL check below throws.
        var url = raw is { Length: > 0 } ? raw : DefaultEndpoint(kind);
        if (kind.Equals("ollama", StringComparison.OrdinalIgnoreCase) && !url.TrimEnd('/').EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
            url = url.TrimEnd('/') + "/v1";
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || string.IsNullOrWhiteSpace(uri.Host))
            throw new ArgumentException("The endpoint must be an absolute http or https URL.", nameof(endpoint));
        _loopback = IsLoopback(uri.Host);
        _base = new Uri(url.TrimEnd('/') + "/", UriKind.Absolute);
        Label = SourceLabels.Clean(label) ?? _displayModel;
    }

    public static string DefaultEndpoint(string kind) => kind switch
    {
        "lmstudio" => "http://127.0.0.1:1234/v1",
        "ollama" => "http://127.0.0.1:11434",
        _ => "",
    };

    public string Model { get; }
    public string Label { get; }
    /// <summary>
    /// Trailing slash removed again so Id and RuntimeName see the same form as a typed endpoint.
    /// </summary>
    public string Endpoint => _base.ToString().TrimEnd('/');
    public string Id => MakeId(_kind, Model, Endpoint);
    // Presets share this adapter with arbitrary OpenAI-compatible servers, so the preset id and
    // the duck-type identity must co-vary (delegated to SourceIds, the single source of truth).
    public static string MakeId(string kind, string model, string endpoint, string skill = "text.generate") => SourceIds.OpenAiCompatible(kind, model, endpoint, skill);
    // localhost, 127.0.0.0/8 and ::1 (also IPv4-mapped); anything else is someone else's computer.
    public static bool IsLoopback(string host)
    {
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!IPAddress.TryParse(host, out var address))
            return false;
        if (IPAddress.IsLoopback(address))
            return true;
        return address.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(address.MapToIPv4());
    }
    public string RuntimeName => LocalRuntimes.Name(_kind, Endpoint);
    public string Name => $"{Label ?? Model} · {(_loopback ? "this computer" : DisplayAuthority(_base))}";
    public string Runs => _loopback ? "this-device" : $"another computer ({_base.IdnHost})";
    public string ProviderKind => _loopback ? "local-model" : "home-server";
    public IReadOnlyList<string> Languages => null;
    public bool Paid => false;

    public bool? Up { get; set; }
    public bool? Listed { get; set; }
    public bool? Loaded { get; set; }

    // Refreshes loaded-or-not via the host's native inspection API.
    public Task<bool?> LoadedNowAsync(CancellationToken ct) => LoadState.QueryAsync(_http, _kind, _base, Model, ct);

    public string UnavailableReason { get; private set; }

    /// <summary>
    /// UnavailableReason takes precedence. Next, a missing model or Listed == false means
    /// NeedsModel. Listed null (not yet checked) still counts as Ready.
    /// </summary>
    public SourceState State => !string.IsNullOrWhiteSpace(UnavailableReason)
        ? SourceState.Unavailable
        : string.IsNullOrWhiteSpace(Model) || Listed == false ? SourceState.NeedsModel : SourceState.Ready;

    /// <summary>
    /// For Ready: Up false reports the runtime (or remote host) as not running, and a remote host
    /// that is up is ready there. Up null reads "ready when ... runs". Only a loopback server that
    /// is up shows the Loaded suffix, and only when Loaded is known.
    /// </summary>
    public string StateText => State switch
    {
        SourceState.Unavailable => $"unavailable: {UnavailableReason}",
        SourceState.NeedsModel => string.IsNullOrWhiteSpace(Model) ? "no model chosen yet" : $"{RuntimeName} does not offer {Model}",
        _ => Up == false
            ? $"{(_loopback ? RuntimeName : $"another computer ({_base.IdnHost})")} is not running"
            : Up == true && !_loopback
                ? $"ready on another computer ({_base.IdnHost})"
                : Up != true
                    ? $"ready when {RuntimeName} runs"
                    : $"ready · {RuntimeName}{(Loaded switch { true => " · loaded", false => " · not loaded", _ => "" })}",
    };

    internal void MarkUnavailable(string reason) => UnavailableReason = reason;
    internal void MarkAvailable() => UnavailableReason = null;

    static string DisplayAuthority(Uri uri)
    {
        var host = uri.IdnHost;
        // An IPv6 literal is bracketed so the appended port is not mistaken for part of the
        // address, e.g. "[::1]:8080". Default ports are omitted.
        if (host.Contains(':', StringComparison.Ordinal) && !host.StartsWith("[", StringComparison.Ordinal))
            host = "[" + host + "]";
        return host + (uri.IsDefaultPort ? "" : ":" + uri.Port.ToString(CultureInfo.InvariantCulture));
    }

    public decimal EstimateCost(TextRequest request) => 0m;

    public async Task WarmAsync(string language, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
            throw new InvalidOperationException("no model chosen in the settings");
        // Only loopback servers are warmed. A remote endpoint returns without sending anything.
        if (!_loopback)
            return;
        // A tiny, deterministic prompt: a 24-token budget and temperature 0, without the schema.
        var request = new TextRequest([new ChatMessage("user", "Reply with one short word: ready.")], 24, 0, language);
        var (json, _, finish) = await ChatAsync(request, useSchema: false, tokenFactor: 1, ct).ConfigureAwait(false);
        var text = AnswerOf(request, ChatCompletions.First(json)?["message"]);
        // An empty answer cut off by "length" is accepted, because the server still responded. An
        // empty answer that finished for any other reason is treated as a failure.
        if (text.Length == 0 && finish != "length")
            throw new InvalidOperationException($"{RuntimeName} answered nothing to the warm-up request");
    }

    public async Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
            throw new InvalidOperationException("no model chosen in the settings");
        var watch = Stopwatch.StartNew();
        // A reasoning model can spend the whole budget inside its reasoning trace (content comes
        // back empty with finish reason "length"); the request is then tried once more with four
        // times the budget, unless a thinking limit was set.
        var (json, tokens, finish) = await ChatAsync(request, useSchema: !_schemaBlocked, tokenFactor: 1, ct).ConfigureAwait(false);
        var message = ChatCompletions.First(json)?["message"];
        // Servers report hidden reasoning under either field name. Both are checked so the retry
        // below triggers for either.
        var reasoned = ChatCompletions.Str(message?["reasoning_content"]) ?? ChatCompletions.Str(message?["reasoning"]);
        var text = AnswerOf(request, message);
        if (text.Length == 0 && finish == "length" && !string.IsNullOrEmpty(reasoned))
        {
            // Paid is false here, so only a configured thinking limit stops the retry. A larger
            // budget would then just be spent on thinking again.
            if (Paid || ReasoningBudget(request) > 0)
                throw new TextSourceException($"{RuntimeName} spent all its tokens on hidden reasoning; raise maxTokens", responseReceived: true, outOfTokens: true);
            (json, var second, finish) = await ChatAsync(request, useSchema: !_schemaBlocked, tokenFactor: 4, ct).ConfigureAwait(false);
            message = ChatCompletions.First(json)?["message"];
            text = AnswerOf(request, message);
            // Both calls are billed in the token counts, so they are summed.
            tokens = (tokens.Prompt + second.Prompt, tokens.Completion + second.Completion);
            if (text.Length == 0 && finish == "length" && !string.IsNullOrEmpty(ChatCompletions.Str(message?["reasoning_content"])))
                throw new TextSourceException($"{RuntimeName} spent all its tokens on hidden reasoning; raise maxTokens", responseReceived: true, outOfTokens: true);
        }
        // For a choice request an empty text means ExtractChoice matched none of the choices,
        // hence the separate message.
        if (text.Length == 0)
            throw new TextSourceException(request.Choices == null ? $"{RuntimeName} answered nothing" : $"{RuntimeName} did not answer with one of the choices",
                0m, responseReceived: true);
        return new TextAnswer(text, 0m, tokens.Prompt, tokens.Completion,
            $"{RuntimeName} · {Model} · {watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s", false);
    }

    // Tokens arrive as chat-completions SSE delta chunks. Choice-constrained requests are rare and
    // small, so they use the buffered path above; the caller then receives the finished text in one
    // piece at once, not truly token by token.
    public async Task<TextAnswer> GenerateStreamAsync(TextRequest request, Action<string> onText, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
            throw new InvalidOperationException("no model chosen in the settings");
        if (request.Choices != null)
        {
            var whole = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(whole.Text);
            return whole;
        }
        var watch = Stopwatch.StartNew();
        // Only reached without choices, so the schema flag has no effect here.
        var body = Body(request, useSchema: false, tokenFactor: 1);
        body["stream"] = true;
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        // Headers-only completion lets ChatStream read chunks as they arrive instead of buffering
        // the whole body.
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Unlike ChatAsync, a failed status is not retried here and the error body is not read.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"{RuntimeName} answered HTTP {((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)}");
        var streamed = await ChatStream.ReadAsync(response, onText, ct).ConfigureAwait(false);
        var text = Texts.CleanAnswer(streamed.Text);
        // When streamed reasoning used up the budget, GenerateAsync runs the request again from
        // the start (factor 1, then factor 4 if needed). onText then receives the retried text in
        // one piece after whatever was streamed before.
        if (text.Length == 0 && streamed.Finish == "length" && streamed.Reasoning.Length > 0)
        {
            var retried = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(retried.Text);
            return retried;
        }
        if (text.Length == 0)
            throw new TextSourceException($"{RuntimeName} answered nothing", 0m, responseReceived: true);
        // Token counts come only from the stream's usage data, if the server sent any.
        var (prompt, completion) = ChatCompletions.Tokens(streamed.Usage);
        return new TextAnswer(text, 0m, prompt, completion,
            $"{RuntimeName} · {Model} · {watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s", false);
    }

    /// <summary>
    /// Returns "" rather than null, so callers can test Length to detect both no content and no
    /// matching choice.
    /// </summary>
    static string AnswerOf(TextRequest request, JsonNode message) => request.Choices != null
        ? ChatCompletions.ExtractChoice(message, request.Choices) ?? ""
        : Texts.CleanAnswer(ChatCompletions.Content(message?["content"]) ?? "");

    // Thinking token limit, only for generic OpenAI-compatible servers with thinking on;
    // 0 means no limit is sent.
    int ReasoningBudget(TextRequest request) => request.Thinking
        && request.ThinkingBudget > 0
        && _kind.Equals("openai-compatible", StringComparison.OrdinalIgnoreCase) ? request.ThinkingBudget : 0;

    /// <summary>
    /// attempt limits the schema fallback to one recursive call, so a second 400 is thrown instead
    /// of looping.
    /// </summary>
    async Task<(JsonNode Json, (int Prompt, int Completion) Tokens, string Finish)> ChatAsync(TextRequest request, bool useSchema, int tokenFactor, CancellationToken ct, int attempt = 0)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
        {
            Content = new StringContent(Body(request, useSchema, tokenFactor).ToJsonString(), Encoding.UTF8, "application/json"),
        };
        using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // The body is read before the status check, so the error response is consumed too.
        var text = await BoundedHttp.ReadJsonAsync(response, ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // A 400 on a schema-constrained choice request is taken as the server rejecting
            // response_format. The flag makes every later call skip the schema, and this call is
            // repeated once with the choices sent as an instruction.
            if (request.Choices != null && useSchema && response.StatusCode == HttpStatusCode.BadRequest && attempt == 0)
            {
                _schemaBlocked = true;
                return await ChatAsync(request, false, tokenFactor, ct, 1).ConfigureAwait(false);
            }
            throw new HttpRequestException($"{RuntimeName} answered HTTP {((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)}");
        }
        JsonNode json;
        try { json = JsonNode.Parse(text); }
        catch (JsonException) { throw new HttpRequestException($"{RuntimeName} answered something that is not JSON"); }
        // A missing usage block or finish_reason is passed on as whatever ChatCompletions returns
        // for null. The callers compare finish only against "length".
        return (json, ChatCompletions.Tokens(json?["usage"]), ChatCompletions.Str(ChatCompletions.First(json)?["finish_reason"]));
    }

    JsonObject Body(TextRequest request, bool useSchema, int tokenFactor)
    {
        var messages = new JsonArray();
        // Messages are copied in order with their roles unchanged.
        foreach (var message in request.Messages)
            messages.Add(new JsonObject { ["role"] = message.Role, ["content"] = message.Content });
        // Without a schema, the choices instruction is appended as a final system message after
        // the conversation.
        if (request.Choices != null && !useSchema)
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = Texts.ChoicesInstruction(request.Choices) });
        var thinkingBudget = ReasoningBudget(request);
        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = messages,
            // The answer budget, scaled on retry, plus any thinking limit, capped at MaxLocalTokens.
            ["max_tokens"] = Math.Min(((request.MaxTokens * tokenFactor) + thinkingBudget), MaxLocalTokens),
            ["temperature"] = request.Temperature,
            ["stream"] = false,
        };
        // A tuned bounded thinking limit; llama.cpp-family servers understand it, and unknown
        // fields are ignored elsewhere, so the dial costs nothing where it has no effect.
        if (thinkingBudget > 0)
            body["thinking_budget_tokens"] = thinkingBudget;
        // A server that enforces structured output keeps the constraint by construction; otherwise
        // an unconstrained retry is validated against the choices as usual.
        if (useSchema && request.Choices != null)
            body["response_format"] = ChatCompletions.ChoiceSchema(request.Choices);
        // Thinking is switched off explicitly through the chat template when the request does not
        // ask for it. When it does, the field is omitted and the server default applies.
        if (!request.Thinking)
            body["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false };
        return body;
    }
}
