using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// <c>openrouter.ai/api</c> (OpenAI-compatible), keyed by a secret the user pasted: it does not
/// open a door, it receives a name, so it is the <em>public</em> counterpart of the ChatGPT text
/// source. <c>Runs=api-key</c>,
/// <c>Paid=true</c>: it costs real money, which is why the settings dialog can never make it
/// the default text source. The model is a free text box because the catalog is the vendor's,
/// not ours — a closed dropdown is what <em>Model X not found</em> was; if OpenRouter deletes
/// the open-ended box too, the answer is <em>add a provider</em>, not a local list.
/// The answer costs exactly what the return header says, and only when that words are present.
///
/// Sim-first. Every boundary is a seam: the HTTP client, the key, the endpoint.
/// </summary>
public sealed class OpenRouterTextSource : ITextSource, IStreamingTextSource, IImageSource, ITextRefusal
{
    public const string SecretName = "openrouter";

    private const string ModelEndpoint = "api/v1/models";
    private const int MaxPictureJsonBytes = 16 * 1024 * 1024;
    private readonly HttpClient _http;
    private readonly Func<string> _key;
    private readonly Func<bool> _hasKey;
    private readonly Uri _baseUrl;
    private readonly string _displayModel;
    private readonly Func<IModelCatalog>? _catalog;

    public OpenRouterTextSource(string model, string? label, string? secretRef,
        HttpClient http, Func<string> key, Func<bool> hasKey, Uri? baseUrl = null,
        Func<IModelCatalog>? catalog = null)
    {
        _catalog = catalog;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        Label = SourceLabels.Clean(label) ?? _displayModel;
        // A blank secret reference falls back to the default "openrouter" name.
        SecretRef = string.IsNullOrWhiteSpace(secretRef) ? SecretName : secretRef;
        _http = http; _key = key; _hasKey = hasKey;
        // A relative request URI is appended to the base path, so the host form cannot say
        // https://host/api/v1/... — that would replace the configured /api root.
        _baseUrl = baseUrl ?? OpenRouterAddress.Root;
    }

    /// <summary>The user's own words, which the catalogue keys on too — the reason "Llama 9" is
    /// not found is the reading there.</summary>
    public string Model { get; }
    public string Label { get; }
    public string SecretRef { get; }

    /// <summary><c>openrouter:&lt;model&gt;</c> — stable for distinct models (sourceId docs). A
    /// base-URL change is the same model on another host: replace the provider rather than
    /// reusing this id while changing traffic, ledger provenance and whether a key is sent.</summary>
    public string Id => "openrouter:" + Model;
    // The host is part of the original: in settings the model line is not parenthesised, so
    // "openrouter:openai/gpt-5.2-chat (api.openai.com)" read as a chat history ending in "(api.openai.com)".
    public string Name => (Label ?? Model) + " · " + _baseUrl.Authority;
    public string Runs => "api-key";
    public string ProviderKind => "api-key";
    public IReadOnlyList<string>? Languages => null;
    public bool Paid => true;
    /// <summary>
    /// The key check runs on every read. StateText reads State too and, when a key is present,
    /// prices a typical request each time.
    /// </summary>
    public SourceState State => _hasKey.Invoke() ? SourceState.Ready : SourceState.NeedsKey;

    public string? StateText => State switch
    {
        SourceState.NeedsKey => "no API key added",
        // The unrehearsed path failing must be said where the user looks.
        _ => _lastError is { } err
            ? "key added · last call failed: " + err
            : "key added · paid, about " + Money.Show(EstimateCost(Typical)) + " for a short answer",
    };

    private readonly object _priceGate = new();
    private decimal? _promptPerToken, _completionPerToken;
    private DateTime _pricedAt;

    private string? _lastError;

    /// <summary>
    /// OpenRouter prices in USD per token, fractional: GPT-5.2 is 0.00000175 in, which per token
    /// rounds to $0.0000017 — exactly the kind of figure the <c>0.000001</c> grid was built against.
    /// The per-token rate is the price,
    /// from the live catalogue when it can be fetched; only tokens or the output bound being
    /// unknown make it <see cref="FlatEstimate"/>. The wallet's ledger keeps six places
    /// (<c>Ledger.Show</c> says so), so the grid below is the ledger's grid, not flattered for it.
    /// </summary>
    /// <remarks>The model identifier is not a credential, so this does not take the consent
    /// the key has; the price includes it, and the host and the price line the consent sheet
    /// shows the user.</remarks>
    public async Task PrimePricesAsync(CancellationToken ct = default)
    {
        // The stamp is taken before the fetch, not after it succeeds. Concurrent callers within
        // the hour return at once, and a failed or timed-out fetch also suppresses retries for an
        // hour. On the first call the stamp is DateTime.MinValue, so the fetch always runs.
        lock (_priceGate) { if (DateTime.UtcNow - _pricedAt < TimeSpan.FromHours(1)) return; _pricedAt = DateTime.UtcNow; }
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The 15 s limit is linked to the caller's token, so either one cancels the fetch.
            timeout.CancelAfter(TimeSpan.FromSeconds(15));
            // The catalogue runs to megabytes; four MB leaves room for it, so it completes and
            // the bound does its job.
            using var response = await _http.GetAsync(new Uri(_baseUrl, ModelEndpoint),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A catalogue over 4 MB, or one without a data array, leaves the known rates
            // unchanged. The stamp stays set either way.
            var data = JsonNode.Parse(await BoundedHttp.ReadJsonAsync(response, timeout.Token, 4 * 1024 * 1024).ConfigureAwait(false))?["data"] as JsonArray;
            if (data is null) return;
            foreach (var item in data)
            {
                // The comparison is exact against Model as typed, while the catalogue lookups go
                // through ModelNames.Canon.
                if (item?["id"]?.GetValue<string>() != Model) continue;
                var prompt = Price(item["pricing"]?["prompt"]);
                var completion = Price(item["pricing"]?["completion"]);
                // A matching entry with a missing or out-of-range rate ends the search and keeps
                // whatever rates were known before. Both rates are stored together or not at all.
                if (prompt is null || completion is null) return;
                lock (_priceGate) { _promptPerToken = prompt; _completionPerToken = completion; }
                return;
            }
        }
        catch (Exception e) when (e is not OutOfMemoryException) { /* offline: keep the known price or none */ }
    }

    /// <summary>OpenRouter states the rate either way: a JSON number or a decimal string.</summary>
    private static decimal? Price(JsonNode? node)
    {
        // A rate above 1 per token, a negative one, or one that is not a number counts as no price
        // at all.
        if (node is not JsonValue v) return null;
        if (v.TryGetValue<decimal>(out var d))
            return d is >= 0 and <= 1 ? d : null;
        // The range test runs before the cast, so a huge or non-finite double never reaches the
        // decimal conversion, which would throw.
        if (v.TryGetValue<double>(out var f) && double.IsFinite(f) && f is >= 0 and <= 1)
            return (decimal)f;
        return v.TryGetValue<string>(out var s) && decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var dec) && dec is >= 0 and <= 1 ? dec : null;
    }

    /// <summary>The axis the gate cannot guess: <c>awaiting</c> or <c>"Truth"</c> is not
    /// a prediction at all — it is the start of the shape the learned answer has.</summary>
    public string? RefusesText => _refusesText;
    public void RefuseText(string why) => _refusesText = why;
    private void RefuseIfLearned()
    {
        // Read once into a local, so the value cannot change between the test and the throw. The
        // throw carries zero cost, commits nothing, and comes before any key is read or request
        // sent.
        var knows = _refusesText;
        if (knows is not null)
            throw new TextSourceException(_displayModel + " " + knows + ": it is not asked for text",
                0m, providerCalled: false);
    }

    // GenerateAsync needs no model line: the request's Model is a test seam, never wired
    // for submit — the surface could only ever have offered the one source's model.
    public async Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct)
    {
        RefuseIfLearned();
        var key = _key();
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("no OpenRouter key");

        var messages = new JsonArray();
        foreach (var m in request.Messages)
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });
        // A vendor that refused the schema gets the choices as a plain instruction instead.
        if (request.Choices is not null && _schemaBlocked)
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = Texts.ChoicesInstruction(request.Choices) });

        // The cap goes as asked: OpenRouter lets an answer cost more than a conservative
        // balance call if the request is larger. A provider cap is a bound on Pay, not a license
        // to spend capital the wallet does not have.
        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = messages,
            ["max_tokens"] = request.MaxTokens,
            ["temperature"] = request.Temperature,
            ["stream"] = false,
            ["usage"] = new JsonObject { ["include"] = true },   // make OpenRouter calculate the exact cost
        };
        if (request.Choices is not null && !_schemaBlocked)
        {
            // A strict, named field an OpenAI-compatible vendor refuses is declared, refused,
            // and never asked of again — the observed 400 is not the whole set.
            body["response_format"] = ChatCompletions.ChoiceSchema(request.Choices);
            body["provider"] = new JsonObject { ["require_parameters"] = true };   // A silently ignored schema is a cost result
        }

        using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/v1/chat/completions"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        msg.Headers.Add("X-Title", "CALRIZO agent wallet");  // OpenRouter app attribution
        // The header already holds the key string, so the request stays authorized; blanking only
        // stops this local from carrying it further.
        key = "";  // The key is held no longer than the header

        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // The body is read through the 4 MB bound before the status is checked, so error bodies
        // are bounded too.
        var raw = await BoundedHttp.ReadJsonAsync(response, ct, BoundedHttp.MaxJsonBytes).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _lastError = "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
            // A refusal of the schema fields is declared and never asked of again — every strict
            // named field a vendor refuses, not the one the first model happened to use.
            if (request.Choices is not null && !_schemaBlocked && response.StatusCode == System.Net.HttpStatusCode.BadRequest)
            {
                // Any 400 on a request with choices sets the flag, whatever the body says. The
                // flag is set before the retry, so the recursive call takes the plain-instruction
                // path and cannot recurse again. The failed attempt's usage is not recorded.
                _schemaBlocked = true;
                return await GenerateAsync(request, ct).ConfigureAwait(false);
            }
            throw new HttpRequestException("OpenRouter answered " + _lastError);
        }
        JsonNode? json;
        try { json = JsonNode.Parse(raw); }
        catch (System.Text.Json.JsonException) { _lastError = "not JSON"; throw new HttpRequestException("OpenRouter answered something that is not JSON"); }
        _lastError = null;

        var usage = json?["usage"];
        var estimate = EstimateCost(request);
        // A trial relay receipt is the balance-checked cost; "cost" with max_tokens is the
        // declared/catalog result, never a measured reply charge. This provider's callable
        // API key still reports "cost" as usage accounting after the call completes.
        var reportedCost = ChatCompletions.Cost(usage);
        // A reported cost of zero counts as no report, and the estimate is recorded instead. The
        // estimate never falls below 0.000001, so even a free model's answer records at least one
        // millionth here.
        var cost = reportedCost is > 0 ? reportedCost.Value : estimate;
        var (tokensIn, tokensOut) = ChatCompletions.Tokens(usage);
        var message = ChatCompletions.First(json)?["message"];
        var drewPicture = ChatCompletions.Drew(message, usage);
        var text = request.Choices is { } allowed
            ? ChatCompletions.ExtractChoice(message, allowed) ?? ""
            : Texts.CleanAnswer(ChatCompletions.Content(message?["content"]) ?? "");
        // Running out of tokens is claimed only when no picture was drawn. An empty answer to a
        // choice request is never marked settled.
        var ranOut = !drewPicture && ChatCompletions.Str(ChatCompletions.First(json)?["finish_reason"]) == "length";
        // The vendor's text is not parsed for presentation: a missing declared
        // usage/cost pair is unsettled and empty content stays ambiguous.
        if (text.Length == 0) throw new TextSourceException(
            drewPicture ? DrewInstead
            : ranOut ? _displayModel + " spent all its tokens on hidden reasoning; raise maxTokens"
            : request.Choices is null ? "OpenRouter answered nothing" : "OpenRouter did not answer with one of the choices",
            cost, responseReceived: true, drew: true,
            outOfTokens: ranOut && request.Choices is null);
        return new TextAnswer(text, cost, tokensIn, tokensOut, Model + " · OpenRouter", Drew: drewPicture);
    }

    /// <summary>The same call as <see cref="GenerateAsync"/>, with the text handed on as it
    /// arrives. A request with choices is answered whole and handed on at once.</summary>
    public async Task<TextAnswer> GenerateStreamAsync(TextRequest request, Action<string> onText, CancellationToken ct)
    {
        RefuseIfLearned();
        var key = _key();
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("no OpenRouter key");

        // With choices, GenerateAsync reads and checks the key again and may retry without the
        // schema. onText then receives the whole answer once. An empty answer throws there, so
        // onText is never called with nothing.
        if (request.Choices is not null)
        {
            var whole = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(whole.Text);
            return whole;
        }

        var messages = new JsonArray();
        foreach (var m in request.Messages)
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });

        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = messages,
            ["max_tokens"] = request.MaxTokens,
            ["temperature"] = request.Temperature,
            ["stream"] = true,
            ["usage"] = new JsonObject { ["include"] = true },
        };

        using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/v1/chat/completions"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        msg.Headers.Add("X-Title", "CALRIZO agent wallet");
        key = "";

        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Unlike GenerateAsync, the error body is not read, and a 400 is never taken as a schema
        // refusal; no schema is sent on this path.
        if (!response.IsSuccessStatusCode)
        {
            _lastError = "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
            throw new HttpRequestException("OpenRouter answered " + _lastError);
        }
        var streamed = await ChatStream.ReadAsync(response, onText, ct).ConfigureAwait(false);
        _lastError = null;

        var reportedCost = ChatCompletions.Cost(streamed.Usage);
        var cost = reportedCost is > 0 ? reportedCost.Value : EstimateCost(request);
        var (tokensIn, tokensOut) = ChatCompletions.Tokens(streamed.Usage);
        var text = Texts.CleanAnswer(streamed.Text);
        // The stream carries no message object, so besides what the stream reader saw, usage alone
        // decides whether a picture was drawn.
        var drewPicture = streamed.Drew || ChatCompletions.Drew(null, streamed.Usage);
        var ranOut = !drewPicture && streamed.Finish == "length";
        if (text.Length == 0) throw new TextSourceException(
            drewPicture ? DrewInstead
            : ranOut ? _displayModel + " spent all its tokens on hidden reasoning; raise maxTokens"
            : "OpenRouter answered nothing",
            cost, responseReceived: true, drew: true,
            outOfTokens: ranOut);
        return new TextAnswer(text, cost, tokensIn, tokensOut, Model + " · OpenRouter", Drew: drewPicture);
    }

    // OpenRouter gives a nano-banana edit and a text-only model the same shape. A picture
    // priced before the call is one that may become a paid <c>committed</c> charge, so it counts
    // as free only when the known prices or the catalogue say so.
    public decimal EstimateImageCost(ImageRequest request)
    {
        // Free only when both known rates are exactly zero; a zero prompt rate alone is not
        // enough.
        lock (_priceGate)
            if (_promptPerToken is 0m && _completionPerToken is 0m) return 0m;
        var model = _catalog?.Invoke().Find(ModelNames.Canon(Model));
        // Known non-zero token rates are not used for pictures. Anything not shown free, either by
        // both known rates being zero or by the catalogue's Free flag, estimates the flat 0.02.
        return model is not null && model.Free ? 0m : FlatEstimate;
    }

    /// <summary>
    /// A picture a model wrote instead of describing it, named. "awaiting" is not a reading a
    /// person can act on; this is — and it says the charge was real.
    /// </summary>
    private const string DrewInstead = "the model drew a picture instead of writing (OpenRouter bills it as a picture)";

    public async Task<ImageAnswer> GenerateImageAsync(ImageRequest request, CancellationToken ct)
    {
        var key = _key();
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("no OpenRouter key");

        // prompt first, then references as inline data: URLs. The message content
        // is an array of parts, and the wire order is the consent the source describes.
        var content = new JsonArray { new JsonObject { ["type"] = "text", ["text"] = request.Prompt } };
        // Each reference goes inline as base64, about four bytes for every three: a 3 MB picture
        // becomes a 4 MB string in the body.
        foreach (var reference in request.References)
            content.Add(new JsonObject
            {
                ["type"] = "image_url",
                ["image_url"] = new JsonObject
                {
                    ["url"] = "data:" + reference.Mime + ";base64,"
                              + Convert.ToBase64String(reference.Data),
                },
            });

        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }),
            // "image" alone is rejected by the vendor for these models; both modalities is the
            // documented shape, and the account pays for whatever comes back.
            ["modalities"] = new JsonArray((JsonNode?)"image", (JsonNode?)"text"),
            ["stream"] = false,
            // usage.include is requested here too: the declared <c>cost</c> arrives only
            // when tokens are billed, and a picture the user paid for must show what they paid.
            ["usage"] = new JsonObject { ["include"] = true },
        };
        // The shape vendors document for nano-banana. Newer models take the
        // size in the prompt instead; a provider that rejects the shape bears the rejection as
        // a fault — never worked around here.
        if (request.Aspect is { } aspect)
            body["image_config"] = new JsonObject { ["aspect_ratio"] = aspect };

        using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/v1/chat/completions"))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        msg.Headers.Add("X-Title", "CALRIZO agent wallet");
        key = "";

        // the endpoint answers with the same chat envelope, carrying the pictures separately.
        using var response = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        // Pictures come back inline as base64 data URLs, hence the 16 MB bound here rather than 4
        // MB.
        var raw = await BoundedHttp.ReadJsonAsync(response, ct, MaxPictureJsonBytes).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            _lastError = "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
            throw new HttpRequestException("OpenRouter answered " + _lastError);
        }
        JsonNode? json;
        try { json = JsonNode.Parse(raw); }
        catch (System.Text.Json.JsonException) { _lastError = "not JSON"; throw new HttpRequestException("OpenRouter answered something that is not JSON"); }
        _lastError = null;

        // No estimate stands in for a picture's charge; the cost is only what the response
        // reports.
        var cost = ChatCompletions.Cost(json?["usage"]);
        var pictures = new List<byte[]>();
        if (ChatCompletions.First(json)?["message"]?["images"] is JsonArray images)
            foreach (var image in images)
            {
                var data = Pictures.FromDataUrl(ChatCompletions.Str(image?["image_url"]?["url"]));
                // An entry that is not a decodable data URL, or that decodes to nothing, is
                // dropped. Only an answer with no picture at all throws.
                if (data is { Length: > 0 }) pictures.Add(data);
            }
        // A 200 answer with no picture in it is not an answer to the request that was
        // signed: the caller learns exactly the fact it was charged for, and it is named.
        if (pictures.Count == 0) throw new TextSourceException("OpenRouter answered no picture", cost, responseReceived: true, drew: true);
        return new ImageAnswer(pictures, cost, Model + " · OpenRouter");
    }

    /// <summary>Per token, kept: it is the price, and an edit answers in input and output both.</summary>
    private static decimal Estimate(decimal tokens, decimal perToken)
    {
        // Rounds up to six places, never down: 1 token at 0.00000175 is 1.75 millionths, charged
        // as 0.000002. An overflow gives the flat 0.02 instead of throwing.
        try { return Math.Ceiling(tokens * perToken * 1_000_000m) / 1_000_000m; }
        catch (OverflowException) { return FlatEstimate; }
    }

    /// <summary>What the model is known to refuse; empty again after a restart.</summary>
    private volatile string? _refusesText;

    /// <summary>Set once a strict schema was refused; the choices then go as a plain instruction.</summary>
    private volatile bool _schemaBlocked;

    /// <summary>How dear a later text request is promised to be, before it leaves: the prompt
    /// priced as characters over four, and the reply at the output bound the wallet asked.</summary>
    public decimal EstimateCost(TextRequest request)
    {
        decimal? prompt, completion;
        // Both rates are read under one lock, so a fetch landing midway cannot pair a new prompt
        // rate with an old completion rate.
        lock (_priceGate) { prompt = _promptPerToken; completion = _completionPerToken; }
        // The launch order is estimate → consent → accept-before-send. Fetching here would put
        // unconsented private prompts on the wire, so an unknown catalog price stays unknown and
        // the sheet owns the named blind risk. Prices known, or priced by
        // the catalogue, turn the call into a cost the balance can hold back.
        if (prompt is null || completion is null)
        {
            // A catalogue that already priced this model (free or not) is the same answer the
            // fetch would give — Estimate is a synchronous projection, so it reads the catalogue
            // here rather than waiting on a PrimePricesAsync nobody has to call.
            var known = _catalog?.Invoke().Find(ModelNames.Canon(Model));
            // Catalogue rates are taken only as a pair; if one is missing, both stay unknown and
            // the flat estimate applies.
            if (known?.PromptPerToken is { } p && known?.CompletionPerToken is { } c)
                (prompt, completion) = (p, c);
        }
        // With a rate still unknown, every text request estimates the flat 0.02, whatever its
        // size.
        if (prompt is null || completion is null) return FlatEstimate;
        // Characters over four, kept fractional: six characters are 1.5 tokens, not one.
        var promptTokens = request.Messages.Sum(m => m.Content.Length) / 4m;
        try
        {
            var worst = Estimate(promptTokens, prompt.Value) + Estimate(request.MaxTokens, completion.Value);
            // The actual header cost wins whenever it arrives (near-certain: OpenRouter fills it
            // for every completion), so this only has to upper-bound the charge.
            return Math.Max(0.000001m, Math.Ceiling(worst * 1_000_000m) / 1_000_000m);
        }
        catch (OverflowException) { return FlatEstimate; }
    }

    // The reference price for a call whose rate is unknown.
    public const decimal FlatEstimate = 0.02m;
    private static TextRequest Typical { get; } = new([new ChatMessage("user", "Hello!")], 512);
}
