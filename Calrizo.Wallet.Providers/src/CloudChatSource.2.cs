using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// An answer the user buys with their own API key. It is the same protocol as the local servers,
/// and that is the whole point: the wallet coming years from now must find, after a
/// service that has not existed for years, another one speaking this exact dialect.
/// <para>
/// The key leaves through a single HTTPS call, only to the service the user chose.
/// </para>
/// This learns. A server that refuses the JSON schema is not failed with that once and left to
/// invent text on every later question. It is learned once, and remembered for the life of the
/// process. The two spellings of the token budget and the stream_options field are learned the
/// same way rather than guessed, because a newer OpenAI model refuses max_tokens outright and the
/// provider for those is openai itself.
/// <para>
/// <b>The cost is a measurement, not a price card.</b> The catalogue carries a per-token price
/// for the models it lists, and that is what <see cref="EstimateCost"/> says. A catalogue
/// entry is as old as the last refresh, so a settled call returns what the service says the
/// answer cost in <see cref="TextAnswer.SpentFraction"/>. The estimate stays the number shown
/// before a call and the fallback when the service reported nothing. A key-holding provider is
/// never cut in by the hourly cap (CostPolicy), so this number keeps the user's own ledger true
/// rather than protecting it.
/// </para>
/// </summary>
public sealed class CloudChatSource : ITextSource, IStreamingTextSource
{
    private const int MaxAttempts = 4;

    /// <summary>
    /// Flat. A request is mostly round-trip, so size barely moves the price; the cap is the
    /// thing that has to be predictable, and it is enforced where the source list is drawn.
    /// </summary>
    public const decimal FlatEstimate = 0.02m;

    // Deliberately one fixed request, because one user's catalogue refresh must produce the
    // same number everywhere or the readout cannot be compared across runners.
    private static TextRequest Typical { get; } =
        new(new[] { new ChatMessage("user", "Hello!") }, 512, 0.7);

    private readonly HttpClient _http;
    private readonly Func<string?> _key;
    private readonly Func<bool> _hasKey;
    private readonly Func<IModelCatalog> _catalog;
    private readonly Uri _base;
    private readonly string _displayModel;
    private string? _lastError;

    public CloudChatSource(string service, string model, string? label, string endpoint,
        HttpClient http, Func<string?> key, Func<bool> hasKey,
        Func<IModelCatalog>? catalog = null)
    {
        Service = service;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        Label = SourceLabels.Clean(label) ?? _displayModel;
        // The one thing that changes where the key goes is the address, so it is checked before
        // the object exists. A named service always has a real one; the custom service is
        // whatever the user typed, and it is held to the same bar as the rest of the loopback
        // check so "cloud" can never quietly mean "another machine".
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var u)
            || string.IsNullOrWhiteSpace(u.Host)
            || (u.Scheme != Uri.UriSchemeHttps
                && (u.Scheme != Uri.UriSchemeHttp || !OpenAiCompatibleSource.IsLoopback(u.Host))))
            throw new ArgumentException("A source behind an API key needs a complete https address: the key is never sent in the clear.", nameof(endpoint));
        // The trailing slash matters: without it, new Uri(_base, "chat/completions") would replace
        // the last path segment instead of appending to it.
        _base = new Uri(endpoint!.Trim().TrimEnd('/') + "/", UriKind.Absolute);
        _http = http;
        _key = key;
        _hasKey = hasKey;
        // With no catalogue every lookup misses, so every estimate falls back to FlatEstimate.
        _catalog = catalog ?? (() => EmptyCatalog.Instance);
        // Only OpenAI is known, without asking, to want max_completion_tokens.
        _completionTokens = service == "openai";
    }

    /// <summary>The service's name in the catalogue, so two services' namesakes never look like one entry.</summary>
    public string Service { get; }

    /// <summary>The exact serving name, sent verbatim.</summary>
    public string Model { get; }

    public string? Label { get; }

    public string Id => SourceIds.Api(Service, Model, Endpoint);

    /// <summary>
    /// The service's own address. Two "OpenAI" rows at different addresses can then never be
    /// merged on the same name.
    /// </summary>
    public string Endpoint => _base.ToString().TrimEnd('/');

    /// <summary>"MiniMax-M2.7 · Cloud MiniMax"</summary>
    public string Name => (Label ?? Model) + " · " +
        (Service == "custom" ? _base.IdnHost : ApiServices.NameOf(Service));
    public string Runs => "api-key";

    /// <summary>Same metadata shape as agents, so the lists group and filter one way.</summary>
    public string ProviderKind => "api-key";
    public IReadOnlyList<string>? Languages => null;
    public bool Paid => true;
    public SourceState State => _hasKey() ? SourceState.Ready : SourceState.NeedsKey;

    /// <summary>The catalogue's name for the model, even under the name OpenRouter chose for itself.</summary>
    public string Canonical
    {
        get
        {
            var c = ModelNames.Canon(Model);
            var v = ApiServices.Find(Service)?.Vendor;
            // openai/gpt-4o lines up for every service that serves GPT without ever putting one
            // vendor under another's name.
            return v is null || c.Contains('/') ? c : v + "/" + c;
        }
    }
    public string StateText => State == SourceState.Ready
        ? (_lastError is null
            ? "key added · paid, about " + Money.Show(EstimateCost(Typical)) + " for a short answer"
            : "key added · last call failed: " + _lastError)
        : "no " + (ApiServices.Find(Service)?.Name ?? "API") + " key added";

    public decimal EstimateCost(TextRequest request)
    {
        var m = _catalog().Find(Canonical);
        if (m?.PromptPerToken is { } inCost && m.CompletionPerToken is { } outCost)
            return Cost(inCost, outCost,
                request.Messages.Sum(x => x.Content.Length) / 4m, request.MaxTokens)
                ?? FlatEstimate;
        return FlatEstimate;
    }

    /// <summary>
    /// Turns what the service measured into dollars, so <see cref="TextAnswer.SpentFraction"/>
    /// is the catalogue's price spoken for the tokens that were actually used instead of for the
    /// tokens the prompt happened to be. Null rather than a number when the sum overflows, so
    /// the caller keeps its estimate rather than recording a free answer.
    /// </summary>
    private static decimal? Cost(decimal promptPerToken, decimal completionPerToken,
        decimal inputTokens, decimal outputTokens)
    {
        try
        {
            var full = inputTokens * promptPerToken + outputTokens * completionPerToken;
            // Rounds up to the next millionth of a dollar and never below one millionth, so a
            // measured call never records as free. Example: 1000 input tokens at 0.0000025 plus
            // 200 output at 0.00001 is 0.0025 + 0.002 = 0.0045.
            return Math.Max(0.000001m, Math.Ceiling(full * 1_000_000m) / 1_000_000m);
        }
        catch (OverflowException) { return null; }
    }

    public async Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct)
    {
        var key = _key();
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("no API key for " + (ApiServices.Find(Service)?.Name ?? "this service"));
        // At most MaxAttempts tries.
        // A provider has to be told a request was refused at all, and only then can it be asked again.
        for (var attempt = 1; ; attempt++)
        {
            using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"));
            msg.Content = new StringContent(Body(request).ToJsonString(), Encoding.UTF8, "application/json");
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var rsp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var text = await BoundedHttp.ReadJsonAsync(rsp, ct).ConfigureAwait(false);
            if (!rsp.IsSuccessStatusCode)
            {
                var code = (int)rsp.StatusCode;
                // 400 is the refusal these protocols use for a rule the model does not take. A 401 is not a schema problem, and asking the same thing again for it is just a twice-billed failure.
                if (code == 400 && attempt < MaxAttempts && LearnFromRefusal(text, request)) continue;
                // Only the numeric status is kept for StateText; the response body is not shown to
                // the user.
                _lastError = "HTTP " + code.ToString(System.Globalization.CultureInfo.InvariantCulture);
                throw new HttpRequestException((ApiServices.Find(Service)?.Name ?? "The service") + " answered " + _lastError);
            }
            return Settle(text, request);
        }
    }

    /// <summary>
    /// A 400 that named the request is certain that request will not be taken, so simplify it. A payload refusal is allowed to just try the next thing.
    /// max_tokens only counts as refused when max_completion_tokens is not named as well, so the
    /// two spellings do not flip back and forth on a message that mentions both.
    /// </summary>
    private bool LearnFromRefusal(string body, TextRequest request)
    {
        var b = body.ToLowerInvariant();
        // Each branch flips one flag and reports true only when that flag was not already set, so
        // a repeated refusal naming the same field returns false and ends the retries instead of
        // resending the same body.
        if (b.Contains("max_completion_tokens", StringComparison.Ordinal) && !_completionTokens)
            return _completionTokens = true;
        // Assigning false and negating the result returns true while switching back to max_tokens;
        // the extra check keeps a message naming both spellings from undoing the switch made just
        // above.
        if (b.Contains("max_tokens", StringComparison.Ordinal) && _completionTokens
            && !b.Contains("max_completion_tokens", StringComparison.Ordinal))
            return !(_completionTokens = false);
        if (b.Contains("stream_options", StringComparison.Ordinal) && !_noStreamOptions)
            return _noStreamOptions = true;
        if (b.Contains("temperature", StringComparison.Ordinal) && !_noTemperature)
            return _noTemperature = true;
        // A refusal that names no known field is blamed on the schema last, and only once; after
        // that the choices travel as a system instruction instead of response_format.
        if (request.Choices is not null && !_schemaBlocked)
            return _schemaBlocked = true;
        return false;
    }

    /// <summary>
    /// These flags are shared by all calls on this instance and are never reset, so whatever one
    /// call learns is kept for every later one.
    /// </summary>
    private volatile bool _schemaBlocked;
    private volatile bool _completionTokens;

    /// <summary>
    /// Some endpoints refuse stream_options, and some newer models take no temperature but the
    /// default at all. Both are a known field set changing, so retrying without the field is
    /// right where inventing a field would not be.
    /// </summary>
    private volatile bool _noTemperature, _noStreamOptions;

    // At most MaxAttempts tries, and a retry only where the service has named what it refused,
    // so a follow-up that is also refused cannot loop.
    public async Task<TextAnswer> GenerateStreamAsync(TextRequest request, Action<string> onText, CancellationToken ct)
    {
        var key = _key();
        if (string.IsNullOrWhiteSpace(key))
            throw new InvalidOperationException("no API key for " + (ApiServices.Find(Service)?.Name ?? "this service"));
        if (request.Choices is not null) // A forced choice is not streamed; it is asked for whole.
        {
            // onText receives the whole answer in one call, so callers see the same callback shape
            // as a real stream.
            var cf = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(cf.Text);
            return cf;
        }
        for (var attempt = 1; ; attempt++)
        {
            var body = Body(request);
            body["stream"] = true;
            // include_usage asks for token counts at the end of the stream; without them cost
            // stays at the estimate.
            if (!_noStreamOptions) body["stream_options"] = new JsonObject { ["include_usage"] = true };
            using var msg = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"));
            msg.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            msg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            using var rsp = await _http.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!rsp.IsSuccessStatusCode)
            {
                var code = (int)rsp.StatusCode;
                // The body is read only when a retry is still possible; an empty string otherwise
                // stops the retry without parsing anything.
                var failure = code == 400 && attempt < MaxAttempts ? await BoundedHttp.ReadJsonAsync(rsp, ct).ConfigureAwait(false) : "";
                if (failure.Length > 0 && LearnFromRefusal(failure, request)) continue;
                _lastError = "HTTP " + code.ToString(System.Globalization.CultureInfo.InvariantCulture);
                throw new HttpRequestException((ApiServices.Find(Service)?.Name ?? "The service") + " answered " + _lastError);
            }
            var result = await ChatStream.ReadAsync(rsp, onText, ct).ConfigureAwait(false);
            // The error is cleared once headers succeed and the stream is read, even if the answer
            // then turns out empty.
            _lastError = null;
            var (il, ol) = ChatCompletions.Tokens(result.Usage);
            // The usage figure is what was charged; max_tokens is only an upper bound.
            var cost = EstimateCost(request);
            var cm = _catalog().Find(Canonical);
            // Measured usage replaces the estimate only when both prices are known and the service
            // reported some tokens; zero usage keeps the estimate rather than recording a free
            // answer.
            if (cm?.PromptPerToken is { } fi && cm.CompletionPerToken is { } fo && (il > 0 || ol > 0))
                cost = Cost(fi, fo, il, ol) ?? cost;
            var final = Texts.CleanAnswer(result.Text);
            if (final.Length == 0)
                throw new TextSourceException("The service answered nothing", cost, true, true);
            return new TextAnswer(final, cost, il, ol, Model + " · " + (ApiServices.Find(Service)?.Name ?? "API"));
        }
    }

    /// <remarks>
    /// max_tokens is what these protocols mean, but OpenAI retired it for its newest models in
    /// favour of max_completion_tokens, so the spelling is whichever one has been learned.
    /// </remarks>
    private JsonObject Body(TextRequest request)
    {
        var messages = new JsonArray();
        foreach (var m in request.Messages)
            messages.Add(new JsonObject { ["role"] = m.Role, ["content"] = m.Content });
        // Once the schema is blocked the choices are asked for in prose, and Settle still extracts
        // one of them from the text.
        if (request.Choices is not null && _schemaBlocked)
            messages.Add(new JsonObject
            {
                ["role"] = "system",
                ["content"] = Texts.ChoicesInstruction(request.Choices),
            });
        // stream is false here; GenerateStreamAsync overwrites it after building the body.
        var obj = new JsonObject { ["model"] = Model, ["messages"] = messages, ["stream"] = false };
        // Exactly one spelling of the token budget is ever sent, chosen by the learned flag.
        obj[_completionTokens ? "max_completion_tokens" : "max_tokens"] = request.MaxTokens;
        if (!_noTemperature) obj["temperature"] = request.Temperature;
        if (request.Choices is not null && !_schemaBlocked)
            obj["response_format"] = ChatCompletions.ChoiceSchema(request.Choices);
        return obj;
    }

    /// <remarks>
    /// A question with choices is asked for in the one shape every implementation answers
    /// with — an enum that names exactly the choices that were on offer — because a deeper
    /// schema is precisely what some servers mis-validate, and mis-validated means retried.
    /// </remarks>
    private TextAnswer Settle(string json, TextRequest request)
    {
        JsonNode? doc;
        try { doc = JsonNode.Parse(json); }
        catch (System.Text.Json.JsonException)
        {
            _lastError = "not JSON";
            throw new HttpRequestException("The service answered something that is not JSON");
        }
        // Parsing succeeded, so the earlier failure is cleared for StateText even if the answer
        // then turns out empty.
        _lastError = null;
        var (il, ol) = ChatCompletions.Tokens(doc?["usage"]);
        var m = _catalog().Find(Canonical);
        var est = EstimateCost(request);
        var cost = est;
        // Same rule as the streaming path: measured tokens win only when the price and a nonzero
        // count are both present.
        if (m?.PromptPerToken is { } i && m.CompletionPerToken is { } o && (il > 0 || ol > 0))
            cost = Cost(i, o, il, ol) ?? est;
        var message = ChatCompletions.First(doc)?["message"];
        string txt;
        // With choices, an answer that names none of them becomes empty text and is thrown below
        // instead of being returned.
        if (request.Choices is not null)
            txt = ChatCompletions.ExtractChoice(message, request.Choices) ?? "";
        else
            txt = Texts.CleanAnswer(ChatCompletions.Str(message?["content"]) ?? "");
        if (txt.Length == 0)
            throw new TextSourceException(
                request.Choices is null ? "The service answered nothing"
                    : "The service did not answer with one of the choices", cost, true, true);
        return new TextAnswer(txt, cost, il, ol,
            Model + " · " + (ApiServices.Find(Service)?.Name ?? "API"));
    }
}
