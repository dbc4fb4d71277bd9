using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

// A second copy of OpenRouterTextSource, moved out of OpenRouterSource.cs. It stays out of the
// build: the copy in OpenRouterTextSource.cs is the one built, since only it implements IImageSource.
/// <summary>Chat through OpenRouter — paid per request, sent to that router and the provider
/// behind it, not on the device. One source per model, so the picker shows each model with its own
/// price, which is how anyone is going to choose between them.</summary>
/// <remarks>Provider truth rides in <c>usage.cost</c> with <c>usage.include</c> set, which is what
/// makes reconciling the bill against the estimate possible.</remarks>
public sealed class OpenRouterTextSource(string model, string label, string secretRef,
    HttpClient http, Func<string> key, Func<bool> hasKey, Uri? baseUrl = null,
    Func<IModelCatalog>? catalog = null)
    : ITextSource, IStreamingTextSource
{
    public const string SecretName = "openrouter";

    private const string ModelEndpoint = "api/v1/models";

    public string Model { get; } = model;
    /// <summary>
    /// Falls back from the cleaned label to the cleaned model id, then to "model".
    /// </summary>
    public string Label { get; } = SourceLabels.Clean(label) ?? SourceLabels.Clean(model) ?? "model";
    public string SecretRef { get; } = string.IsNullOrWhiteSpace(secretRef) ? SecretName : secretRef;
    /// <summary>
    /// The trailing slash matters: the "api/v1/..." paths resolve under this base only because it
    /// ends in "/".
    /// </summary>
    private readonly Uri _baseUrl = baseUrl ?? new Uri("https://openrouter.ai/");
    public string Id => "openrouter:" + Model;
    public string Name => (Label ?? Model) + " · " + _baseUrl.Authority;
    private readonly string _displayModel = SourceLabels.Clean(model) ?? "model";
    public string Runs => "api-key";
    public string ProviderKind => "api-key";
    public IReadOnlyList<string>? Languages => null;
    public bool Paid => true;
    public SourceState State => hasKey() ? SourceState.Ready : SourceState.NotConfigured;

    public string StateText => State == SourceState.NotConfigured ? "no API key added"
        : _lastError is null ? $"key added · paid, about {Money.Show(EstimateCost(Typical))} for a short answer"
        : $"key added · last call failed: {_lastError}";

    private readonly Func<IModelCatalog>? _catalog = catalog;

    // What this model costs per token, as OpenRouter's models endpoint reports it. Only the estimate
    // uses this; once a response lands, the bill is the provider's own number, usage.cost.
    private decimal? _promptPerToken, _completionPerToken;
    private DateTime _pricedAt;
    private readonly object _priceGate = new();
    private string? _lastError;

    /// <summary>Rounded up to the millionth. The estimate is checked before the request goes out,
    /// so it has to be roughly true — the flat $0.02 is used only when no per-token price is
    /// known.</summary>
    public decimal EstimateCost(TextRequest request)
    {
        decimal? prompt, completion;
        // Both prices are read under one lock, so the estimate never mixes a prompt price and a
        // completion price from different reads.
        lock (_priceGate) { prompt = _promptPerToken; completion = _completionPerToken; }
        if (prompt is null || completion is null)
        {
            // Before the models endpoint has been read, ask the catalogue under this model's
            // canonical id.
            var catalog = _catalog?.Invoke().Find(ModelNames.Canon(Model));
            if (catalog?.PromptPerToken is { } catalogPrompt
                && catalog.CompletionPerToken is { } catalogCompletion)
            {
                prompt = catalogPrompt;
                completion = catalogCompletion;
            }
        }
        if (prompt is null || completion is null) return FlatEstimate;
        // Roughly four characters per token. "Hello!" is 6 characters, so 1.5 tokens. With a
        // prompt price of 0.000001 and a completion price of 0.000002, Typical estimates 0.000002
        // + 0.001024 = 0.001026.
        var promptTokens = request.Messages.Sum(m => m.Content.Length) / 4M;
        try
        {
            var estimate = Estimate(promptTokens, prompt.Value)
                + Estimate(request.MaxTokens, completion.Value);
            // Each part is already rounded up to the millionth. The floor keeps a free model,
            // priced at 0 and 0, from estimating zero.
            return Math.Max(0.000001M, Math.Ceiling(estimate * 1_000_000M) / 1_000_000M);
        }
        catch (OverflowException) // A prompt crafted to overflow 128-bit decimal is not a spend.
        {
            return FlatEstimate;
        }
    }

    private static decimal Estimate(decimal tokens, decimal perToken)
    {
        // On overflow, this one part becomes FlatEstimate, and the sum goes on.
        try { return Math.Ceiling(tokens * perToken * 1_000_000M) / 1_000_000M; }
        catch (OverflowException) { return FlatEstimate; }
    }

    /// <summary>Read this model's published pricing, at most once an hour. Every failure is
    /// silence, not an error — the flat estimate is the floor, and a dead models endpoint must not
    /// stop a cast.</summary>
    public async Task PrimePricesAsync(CancellationToken ct = default)
    {
        lock (_priceGate)
        {
            if (DateTime.UtcNow - _pricedAt < TimeSpan.FromHours(1)) return;
            // The stamp is taken before the attempt, so a failed read also waits an hour before
            // the next try. The default _pricedAt is DateTime.MinValue, so the first call always
            // goes ahead.
            _pricedAt = DateTime.UtcNow; // attempted, not succeeded — do not hammer a dead endpoint
        }
        try
        {
            using var local = CancellationTokenSource.CreateLinkedTokenSource(ct);
            local.CancelAfter(TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync(new Uri(_baseUrl, ModelEndpoint),
                HttpCompletionOption.ResponseHeadersRead, local.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // The 4 MiB cap bounds how much of the models list is read.
            var body = await BoundedHttp.ReadJsonAsync(response, local.Token, 4 * 1024 * 1024).ConfigureAwait(false);
            var models = JsonNode.Parse(body)?["data"] as JsonArray;
            if (models is null) return;
            foreach (var entry in models)
            {
                // This matches the exact model string, unlike the catalogue lookup, which uses
                // ModelNames.Canon. The first matching entry decides, and if its pricing is
                // incomplete the scan stops without checking other entries.
                if (entry?["id"]?.GetValue<string>() != Model) continue;
                // Both prices together or neither — a half-read pair would be quietly wrong, which
                // is worse than the flat estimate it would replace.
                var prompt = Price(entry["pricing"]?["prompt"]);
                var completion = Price(entry["pricing"]?["completion"]);
                if (prompt is null || completion is null) return;
                lock (_priceGate) { _promptPerToken = prompt; _completionPerToken = completion; }
                return;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* the flat estimate stands */ }
    }

    // A per-token price must be finite and between zero (a free model) and one; anything else is
    // not trusted.
    private static decimal? Price(JsonNode? node)
    {
        if (node is not JsonValue value) return null;
        // The range check applies to each form. A negative price, a price above 1, NaN or infinity
        // yields null, and then the pair is not stored.
        if (value.TryGetValue(out decimal exact))
            return exact >= 0M && exact <= 1M ? exact : null;
        if (value.TryGetValue(out double approx) && double.IsFinite(approx) && approx is >= 0 and <= 1)
            return (decimal)approx;
        return value.TryGetValue(out string? text) && decimal.TryParse(text,
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out var parsed) && parsed is >= 0M and <= 1M ? parsed : null;
    }

    public async Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct)
    {
        var apiKey = key();
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("no OpenRouter key");
        var messages = new JsonArray();
        foreach (var chat in request.Messages)
            messages.Add(new JsonObject { ["role"] = chat.Role, ["content"] = chat.Content });
        // When the schema is blocked, the choices are appended as a final system message after the
        // whole conversation.
        if (request.Choices is not null && _schemaBlocked)
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = Texts.ChoicesInstruction(request.Choices) });
        var payload = new JsonObject
        {
            ["model"] = Model, ["messages"] = messages, ["max_tokens"] = request.MaxTokens,
            ["temperature"] = request.Temperature, ["stream"] = false,
            // Provider usage is the bill we record and reconcile against.
            ["usage"] = new JsonObject { ["include"] = true },
        };
        // Structured choice is requested on the first attempt and abandoned, once, only if this
        // particular model refuses the schema — then the choices go in as a system instruction.
        if (request.Choices is not null && !_schemaBlocked)
        {
            payload["response_format"] = ChatCompletions.ChoiceSchema(request.Choices);
            // require_parameters limits routing to providers that accept response_format, so a
            // refusal surfaces as an error rather than as an unstructured reply.
            payload["provider"] = new JsonObject { ["require_parameters"] = true };
        }
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/v1/chat/completions"))
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Headers.Add("X-Title", "CALRIZO agent wallet");
        apiKey = null;

        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        var text = await BoundedHttp.ReadJsonAsync(response, ct, 4 * 1024 * 1024).ConfigureAwait(false);
        // The body is read, up to 4 MiB, before the status is checked, whether the call succeeded
        // or not.
        if (!response.IsSuccessStatusCode)
        {
            _lastError = "HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (request.Choices is not null && !_schemaBlocked && response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // A model that refuses the schema answers 400; retry once with the choices as an
                // instruction instead.
                _schemaBlocked = true;
                // _schemaBlocked is set before this call, so the retry cannot retry again. The
                // flag is never cleared, so every later choice request to this instance goes
                // straight to the instruction form.
                return await GenerateAsync(request, ct).ConfigureAwait(false);
            }
            throw new HttpRequestException($"OpenRouter answered {_lastError}");
        }
        JsonNode? body;
        try { body = JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException)
        {
            _lastError = "not JSON";
            throw new HttpRequestException("OpenRouter answered something that is not JSON");
        }
        _lastError = null;
        var usage = body?["usage"];
        var estimate = EstimateCost(request);
        var provider = ChatCompletions.Cost(usage);
        // Only a positive reported cost is taken. A missing or zero usage.cost falls back to the
        // estimate, which is computed from the prices held now, not those held when the request
        // was sent.
        var cost = provider is > 0 ? provider.Value : estimate;
        var (promptTokens, completionTokens) = ChatCompletions.Tokens(usage);
        var answer = ChatCompletions.First(body)?["message"];
        var textOut = request.Choices is null
            ? Texts.CleanAnswer(ChatCompletions.Str(answer?["content"]) ?? "")
            : ChatCompletions.ExtractChoice(answer, request.Choices) ?? "";
        // An empty answer still cost something; the exception carries the cost.
        if (textOut.Length == 0) throw new TextSourceException(
            request.Choices is null ? "OpenRouter answered nothing" : "OpenRouter did not answer with one of the choices",
            cost, true, true, null);
        return new TextAnswer(textOut, cost, promptTokens, completionTokens, $"{Model} · OpenRouter");
    }

    /// <summary>The estimate when no per-token price is known, or when the arithmetic
    /// overflows.</summary>
    public static readonly decimal FlatEstimate = 0.02M;

    // The request the state line prices: a short greeting and room for a 512-token answer.
    private static TextRequest Typical { get; } = new([new ChatMessage("user", "Hello!")], 512, 0.7, null, null);

    private volatile bool _schemaBlocked;

    public async Task<TextAnswer> GenerateStreamAsync(TextRequest request, Action<string> onText,
        CancellationToken ct)
    {
        var apiKey = key();
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("no OpenRouter key");
        // Structured answers are checked whole, so a choice request is answered in one piece and
        // handed over at once.
        if (request.Choices is not null)
        {
            // Choice requests never stream. onText gets the whole answer once, and the schema
            // retry in GenerateAsync applies.
            var whole = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(whole.Text);
            return whole;
        }
        var messages = new JsonArray();
        foreach (var chat in request.Messages)
            messages.Add(new JsonObject { ["role"] = chat.Role, ["content"] = chat.Content });
        var payload = new JsonObject
        {
            ["model"] = Model, ["messages"] = messages, ["max_tokens"] = request.MaxTokens,
            ["temperature"] = request.Temperature, ["stream"] = true,
            ["usage"] = new JsonObject { ["include"] = true },
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/v1/chat/completions"))
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Headers.Add("X-Title", "CALRIZO agent wallet");
        apiKey = null;
        using var response = await http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct)
            .ConfigureAwait(false);
        // A failed streaming call does not retry, because choice requests never reach this point.
        if (!response.IsSuccessStatusCode)
        {
            _lastError = "HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
            throw new HttpRequestException($"OpenRouter answered {_lastError}");
        }
        // Text reaches onText while it arrives. Cleaning and the empty check happen only on the
        // joined result.
        var result = await ChatStream.ReadAsync(response, onText, ct).ConfigureAwait(false);
        _lastError = null;
        var provider = ChatCompletions.Cost(result.Usage);
        var cost = provider is > 0 ? provider.Value : EstimateCost(request);
        var (promptTokens, completionTokens) = ChatCompletions.Tokens(result.Usage);
        var text = Texts.CleanAnswer(result.Text);
        if (text.Length == 0) throw new TextSourceException("OpenRouter answered nothing", cost, true, true, null);
        return new TextAnswer(text, cost, promptTokens, completionTokens, Model + " · OpenRouter");
    }
}
