using System.Globalization;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// One chat service reached through its key. What it learns about how the service wants requests
/// spelled is kept on this instance and reused by every later call, streaming or not.
/// </summary>
public sealed class CloudChatSource : ITextSource, IStreamingTextSource
{
    private readonly HttpClient _http;
    private readonly Func<string> _key;
    private readonly Func<bool> _hasKey;
    private readonly Func<IModelCatalog> _catalog;
    private readonly Uri _base;
    private readonly string _displayModel;
    private string? _lastError;

    public CloudChatSource(string service, string model, string label, string endpoint, HttpClient http,
        Func<string> key, Func<bool> hasKey, Func<IModelCatalog>? catalog = null)
    {
        Service = service;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        Label = SourceLabels.Clean(label) ?? _displayModel;
        // Plain http is accepted only for a loopback host, so the key can leave this machine only
        // over https. An address with no host is refused outright.
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri) || string.IsNullOrWhiteSpace(uri.Host)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp
                                                     || !OpenAiCompatibleSource.IsLoopback(uri.Host))))
            throw new ArgumentException("A source behind an API key needs a complete https address: the key is never sent in the clear.", nameof(endpoint));
        _base = new Uri(endpoint!.Trim().TrimEnd('/') + "/");
        _http = http;
        _key = key;
        _hasKey = hasKey;
        _catalog = catalog ?? (() => EmptyCatalog.Instance);
        // This service starts on the max_completion_tokens spelling. All the others start on
        // max_tokens until a refusal says otherwise.
        _completionTokens = service == "openai";
    }

    /// <summary>
    /// Counts the first try, so one call makes at most five re-spelled retries. On the sixth
    /// attempt a 400 is thrown, not learned from.
    /// </summary>
    private const int MaxAttempts = 6;

    /// Which spelling of the same idea this particular service wants, and whether it wants the
    /// prose about a choice
    /// at all. All are learned from a refusal instead of being asked of the service, and each is tried
    /// no more than once.
    private volatile bool _schemaBlocked, _completionTokens, _noTemperature, _noStreamOptions, _levelsNotSwitch, _noReasoningLevel, _noThinkingSwitch;

    public string Service { get; }
    public string Model { get; }
    public string Label { get; }
    public string Endpoint => _base.ToString().TrimEnd('/');

    public string Id => SourceIds.Api(Service, Model, Endpoint);
    public string Name => $"{Label ?? Model} · {(Service == "custom" ? _base.IdnHost : ApiServices.NameOf(Service))}";
    public string Runs => "api-key";
    public string ProviderKind => "api-key";
    public IReadOnlyList<string>? Languages => null;
    public bool Demo => ApiServices.IsDemo(Service);
    public bool Paid => !Demo;
    /// <summary>
    /// A demo service is always Ready, with or without a key.
    /// </summary>
    public SourceState State => !Demo && !_hasKey() ? SourceState.Unavailable : SourceState.Ready;

    /// The name the catalogues know this model by, so that its price is looked up rather than guessed.
    public string Canonical
    {
        get
        {
            var id = ModelNames.Canon(Model);
            var vendor = ApiServices.Find(Service)?.Vendor;
            // The vendor prefix is added only to a bare name. For example, "x" becomes "vendor/x",
            // while "a/x" is kept as it is.
            return vendor != null && !id.Contains('/') ? vendor + "/" + id : id;
        }
    }

    public string StateText
    {
        get
        {
            if (State == SourceState.Unavailable) return "no " + (ApiServices.Find(Service)?.Name ?? "API") + " key added";
            if (Demo && !_hasKey()) return "free public service: no key needed · may keep what you send; slow and limited; not for private text";
            if (_lastError != null) return "key added · last call failed: " + _lastError;
            return "key added · "
                + (Service == "zai-coding" ? "paid by your Coding Plan, counted here at the public price, about " : "paid, about ")
                + Money.Show(EstimateCost(Typical)) + " for a short answer";
        }
    }

    public decimal EstimateCost(TextRequest request)
    {
        if (Demo) return 0m;
        var model = _catalog().Find(Canonical);                      // what the catalogue says the model costs
        if (model?.PromptPerToken is decimal input && model.CompletionPerToken is decimal output)
            return Cost(input, output, (decimal)request.Messages.Sum(m => m.Content.Length) / 4, request.MaxTokens)
                   ?? FlatEstimate;
        return FlatEstimate;
    }

    public const decimal FlatEstimate = 0.002m;

    /// The real amount a call cost, from the tokens the service counted and the price the service listed that day.
    /// Rounded the way money is counted, and never less than a token could cost: a call always costs what it costs.
    /// Null when the sum does not fit in money.
    private static decimal? Cost(decimal promptPerToken, decimal completionPerToken, decimal inputTokens, decimal outputTokens)
    {
        try
        {
            var cost = inputTokens * promptPerToken + outputTokens * completionPerToken;
            // Rounded up to the millionth, with a floor of one millionth. For example, 1000 input
            // tokens at 0.000003 plus 200 output tokens at 0.000015 come to 0.006, and 0.0000012
            // becomes 0.000002.
            return Math.Max(0.000001m, Math.Ceiling(cost * 1_000_000m) / 1_000_000m);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    private static TextRequest Typical { get; } = new([new ChatMessage("user", "Hello!")], 512);

    public async Task<TextAnswer?> GenerateAsync(TextRequest request, CancellationToken ct)
    {
        var key = _key();
        if (string.IsNullOrWhiteSpace(key) && !Demo)
            throw new InvalidOperationException("no API key for " + (ApiServices.Find(Service)?.Name ?? "this service"));

        // An honest refusal of one request is not a failure and not the service's fault: nothing was charged,
        // so we carry it out again exactly as asked — only spelled the way the service wants to hear it.
        for (var attempt = 1; ; attempt++)
        {
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
            {
                Content = new StringContent(Body(request).ToJsonString(), System.Text.Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrWhiteSpace(key))
                message.Headers.Authorization = new("Bearer", key);
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // The body is read before the status is checked, because a refusal's text is what
            // LearnFromRefusal and Reason work from.
            var text = await BoundedHttp.ReadJsonAsync(response, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // Only a 400 is retried. A 402, a 429 or anything else fails at once and is
                // recorded for StateText.
                if (status == 400 && attempt < MaxAttempts && LearnFromRefusal(text, request)) continue;
                var reason = Reason(status, text);
                _lastError = "HTTP " + status.ToString(CultureInfo.InvariantCulture) + reason;
                throw new HttpRequestException((ApiServices.Find(Service)?.Name ?? "The service") + " answered " + _lastError);
            }
            return Settle(text, request);
        }
    }

    /// What the service itself said about the request, when it chose to say anything: its reason for turning the
    /// answer down, or for declining until later. Short, and with anything that looks like a key hidden.
    private static string Reason(int status, string body)
    {
        // Text is shown only for payment and rate-limit refusals. Any other status, or an empty
        // body, adds nothing to the error.
        if (status != 402 && status != 429 || string.IsNullOrWhiteSpace(body)) return "";
        try
        {
            var error = JsonNode.Parse(body)?["error"];
            var said = error is JsonValue v && v.TryGetValue<string>(out var text)
                ? text : ChatCompletions.Str(error?["message"]);
            if (string.IsNullOrWhiteSpace(said)) return "";
            // Any run of 24 or more key-like characters is replaced, so a key echoed back by the
            // service never reaches the message.
            said = System.Text.RegularExpressions.Regex.Replace(said.Trim(), @"[A-Za-z0-9_.\-]{24,}", "…");
            // The cap keeps 157 characters plus the ellipsis, so the text never exceeds 160.
            return ": " + (said.Length > 160 ? said[..157] + "…" : said);
        }
        catch (System.Text.Json.JsonException)
        {
            return "";
        }
    }

    /// Whether a refusal was one a different spelling could fix, and recording what to say instead — its own kind,
    /// so nothing it names is retried: the name of the number of tokens, the paragraph about a choice, the
    /// switches for thinking and for sampling. Anything else (the schema itself, a missing key) is not one.
    private bool LearnFromRefusal(string body, TextRequest request)
    {
        // Lower-cased so that matching does not depend on how the service capitalises the
        // parameter names.
        var said = body.ToLowerInvariant();
        if (said.Contains("max_completion_tokens", StringComparison.Ordinal) && !_completionTokens) { _completionTokens = true; return true; }
        // Switches back only when the current spelling is the newer one and the refusal names the
        // older one alone.
        if (said.Contains("max_tokens", StringComparison.Ordinal) && _completionTokens && !said.Contains("max_completion_tokens", StringComparison.Ordinal)) { _completionTokens = false; return true; }
        if (said.Contains("stream_options", StringComparison.Ordinal) && !_noStreamOptions) { _noStreamOptions = true; return true; }
        if (said.Contains("cannot be disabled", StringComparison.Ordinal) && !_levelsNotSwitch) { _levelsNotSwitch = true; return true; }
        if (said.Contains("reasoning_effort", StringComparison.Ordinal) && !_noReasoningLevel) { _noReasoningLevel = true; return true; }
        // Applies only while this request did not ask for thinking and the levels form has not
        // been learned instead. Otherwise the refusal comes from a switch this call never sent.
        if (said.Contains("thinking", StringComparison.Ordinal) && !request.Thinking && !_levelsNotSwitch && !_noThinkingSwitch)
        { _noThinkingSwitch = true; return true; }
        if (said.Contains("temperature", StringComparison.Ordinal) && !_noTemperature) { _noTemperature = true; return true; }
        // The catch-all is placed last so that a named parameter is dropped before the schema.
        // With choices present, any unrecognised 400 drops the schema once.
        if (request.Choices != null && !_schemaBlocked) { _schemaBlocked = true; return true; }
        return false;
    }

    public async Task<TextAnswer?> GenerateStreamAsync(TextRequest request, Action<string> onText, CancellationToken ct)
    {
        var key = _key();
        if (string.IsNullOrWhiteSpace(key) && !Demo)
            throw new InvalidOperationException("no API key for " + (ApiServices.Find(Service)?.Name ?? "this service"));

        // A choice is only known once the whole answer is settled, so it is asked for whole and handed on
        // in one piece.
        if (request.Choices != null)
        {
            var whole = await GenerateAsync(request, ct).ConfigureAwait(false);
            onText(whole!.Text);
            return whole;
        }

        for (var attempt = 1; ; attempt++)
        {
            var body = Body(request);
            // Overrides the false that Body writes.
            body["stream"] = true;
            if (!_noStreamOptions) body["stream_options"] = new JsonObject { ["include_usage"] = true };
            using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
            {
                Content = new StringContent(body.ToJsonString(), System.Text.Encoding.UTF8, "application/json")
            };
            if (!string.IsNullOrWhiteSpace(key))
                message.Headers.Authorization = new("Bearer", key);
            using var response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var status = (int)response.StatusCode;
                // The body is read only when it can be used: for a 400 that may still be retried,
                // or for the two statuses Reason reports.
                var refusal = status == 400 && attempt < MaxAttempts || status is 402 or 429
                    ? await BoundedHttp.ReadJsonAsync(response, ct).ConfigureAwait(false) : "";
                // An empty refusal has nothing to learn from and falls through to the error.
                if (status == 400 && refusal.Length > 0 && LearnFromRefusal(refusal, request)) continue;
                var reason = Reason(status, refusal);
                _lastError = "HTTP " + status.ToString(CultureInfo.InvariantCulture) + reason;
                throw new HttpRequestException((ApiServices.Find(Service)?.Name ?? "The service") + " answered " + _lastError);
            }
            var streamed = await ChatStream.ReadAsync(response, onText, ct).ConfigureAwait(false);
            // The service has answered, so an earlier failure no longer describes this source.
            _lastError = null;
            var (inputTokens, outputTokens) = ChatCompletions.Tokens(streamed.Usage);
            var fallback = EstimateCost(request);
            var model = _catalog().Find(Canonical);
            decimal estimate;
            if (model?.PromptPerToken is decimal pricedInput
                && model.CompletionPerToken is decimal pricedOutput
                && (inputTokens > 0 || outputTokens > 0))
                estimate = Cost(pricedInput, pricedOutput, inputTokens, outputTokens) ?? fallback;
            else
                estimate = fallback;
            var answer = Texts.CleanAnswer(streamed.Text);
            // An empty answer still costs money, so the estimate travels with the exception.
            if (answer.Length == 0) throw new TextSourceException("The service answered nothing", estimate, responseReceived: true, drew: true);
            return new TextAnswer(answer, estimate, inputTokens, outputTokens,
                Model + " · " + (ApiServices.Find(Service)?.Name ?? "API"));
        }
    }

    private JsonObject Body(TextRequest request)
    {
        var messages = new JsonArray();
        foreach (var message in request.Messages)
            messages.Add(new JsonObject { ["role"] = message.Role, ["content"] = message.Content });
        // Where the service refused the schema, a system message asks for one of the choices instead.
        // The user's messages above stay unchanged.
        if (request.Choices != null && _schemaBlocked)
            messages.Add(new JsonObject { ["role"] = "system", ["content"] = Texts.ChoicesInstruction(request.Choices) });
        var body = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = messages,
            ["stream"] = false,
        };
        // The same count, its two spellings, one of them learned per service from the refusal; temperature unless
        // the service refused it.
        body[_completionTokens ? "max_completion_tokens" : "max_tokens"] = request.MaxTokens;
        if (!_noTemperature) body["temperature"] = request.Temperature;
        if (request.Choices != null && !_schemaBlocked)
            body["response_format"] = ChatCompletions.ChoiceSchema(request.Choices);
        // Only the z.ai services are told to keep thinking down when the request does not ask for it.
        if (!request.Thinking && IsZai) AskForNoThinking(body);
        return body;
    }

    private bool IsZai => Service is "zai" or "zai-coding";

    /// The switch this z.ai model is willing to be told: glm-5.3, or any model that refused to have thinking
    /// disabled, is asked for low reasoning effort; the others have the `thinking` paragraph turned off.
    private void AskForNoThinking(JsonObject body)
    {
        // A model that refused to have thinking disabled moves to the low-effort level. If that
        // too was refused, nothing is sent.
        if (_levelsNotSwitch || Model.StartsWith("glm-5.3", StringComparison.OrdinalIgnoreCase))
        { if (!_noReasoningLevel) body["reasoning_effort"] = "low"; }
        else if (!_noThinkingSwitch)
            body["thinking"] = new JsonObject { ["type"] = "disabled" };
    }

    private TextAnswer Settle(string text, TextRequest request)
    {
        JsonNode? reply;
        try { reply = JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException) { _lastError = "not JSON"; throw new HttpRequestException("The service answered something that is not JSON"); }
        // Cleared as soon as the body parses, even though an empty answer may still throw below.
        _lastError = null;                                                   // it answered: setup no longer suspect

        var (inputTokens, outputTokens) = ChatCompletions.Tokens(reply?["usage"]);
        var model = _catalog().Find(Canonical);
        var fallback = EstimateCost(request);
        // What the service just counted, at what it lists — and the estimate where it counted nothing or
        // the figures will not fit.
        var estimate = model?.PromptPerToken is decimal input
                && model.CompletionPerToken is decimal output
                && (inputTokens > 0 || outputTokens > 0)
            ? Cost(input, output, inputTokens, outputTokens) ?? fallback
            : fallback;
        // A choice is read back against the list rather than believed; an answer with no list is cleaned
        // like any other.
        var message = ChatCompletions.First(reply)?["message"];
        // A missing or unlisted choice becomes empty and is thrown below as a charged failure.
        var outcome = request.Choices != null
            ? ChatCompletions.ExtractChoice(message, request.Choices) ?? ""
            : Texts.CleanAnswer(ChatCompletions.Content(message?["content"]) ?? "");
        if (outcome.Length == 0)
            throw new TextSourceException(request.Choices == null
                    ? "The service answered nothing"
                    : "The service did not answer with one of the choices",
                estimate, responseReceived: true, drew: true);
        return new TextAnswer(outcome, estimate, inputTokens, outputTokens,
            Model + " · " + (ApiServices.Find(Service)?.Name ?? "API"));
    }
}
