using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>openrouter.ai's Scribe v2 transcription endpoint — paid, multilingual. Audio goes out
/// as base64 with its format named, which is the only shape that endpoint takes.</summary>
/// <remarks>Scribe's price per second is a fixed quote. OpenRouter answers every successful
/// transcription with the actual spend in its <c>usage</c> object; that becomes the transaction
/// amount, while this price is the bound checked before dialing.</remarks>
public sealed class OpenRouterSource(HttpClient http, Func<string> key, Func<bool> hasKey,
    Uri? baseUrl = null) : ISpeechSource
{
    public const string SourceId = "openrouter-scribe";
    public const string SecretName = "openrouter";
    public const string Model = "elevenlabs/scribe-v2";
    public string Id => SourceId;
    public string Name => "Scribe v2 (OpenRouter)";
    public string Runs => "api-key";
    public string ProviderKind => "api-key";
    public IReadOnlyList<string>? Languages => null;
    public int LanguageCount => 99;
    public bool Paid => true;
    private double _seconds = 1.5;
    // Only observed completions may replace the startup guess.
    private bool _hasMeasuredSeconds;
    public double ApproxSeconds => _seconds;
    public bool HasMeasuredSeconds => _hasMeasuredSeconds;
    public SourceState State => hasKey() ? SourceState.Ready : SourceState.NeedsKey;
    private string? _lastError;

    public string StateText => State == SourceState.NeedsKey ? "no API key added"
        : _lastError is null ? $"key added · paid, about {Money.Show(EstimateCost(5.0))} for a 5 s clip"
        : $"key added · last call failed: {_lastError}";

    /// <summary>The cost estimate for a clip, charged per started second. After a successful
    /// response the provider's reported usage replaces it.</summary>
    public decimal EstimateCost(double clipSeconds) => Math.Max(0.000001M,
        decimal.Ceiling((decimal)clipSeconds) * PricePerSecond);

    public async Task<Transcript> TranscribeAsync(float[] samples, string? language,
        CancellationToken ct)
    {
        var apiKey = key();
        if (string.IsNullOrWhiteSpace(apiKey)) throw new InvalidOperationException("no OpenRouter key");
        var payload = new JsonObject
        {
            ["model"] = Model,
            ["input_audio"] = new JsonObject
            {
                ["data"] = Convert.ToBase64String(Wav.Encode(samples, Wav.SampleRate)),
                ["format"] = "wav",
            },
        };
        // With no language, the field is left out entirely rather than sent as null.
        if (language is not null) payload["language"] = language;
        // Uri resolution keeps the base path only if it ends in "/". A caller-supplied baseUrl
        // without it would have its last segment replaced by "audio/transcriptions".
        using var message = new HttpRequestMessage(HttpMethod.Post,
            new Uri(baseUrl ?? new Uri(OpenRouterAddress.Api + "/"), "audio/transcriptions"))
        {
            Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        message.Headers.Add("X-Title", "CALRIZO agent wallet"); // how OpenRouter credits the app
        apiKey = null;
        var sent = System.Diagnostics.Stopwatch.StartNew();
        using var response = await http.SendAsync(message, ct).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            // The status code is formatted with the invariant culture, so it reads the same on
            // every locale.
            _lastError = "HTTP " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture);
            throw new HttpRequestException($"OpenRouter answered {_lastError}");
        }
        JsonNode? reply;
        try { reply = JsonNode.Parse(text); }
        catch (System.Text.Json.JsonException)
        {
            _lastError = "not JSON";
            throw new HttpRequestException("OpenRouter answered something that is not JSON");
        }
        _lastError = null;
        // The first real measurement replaces the 1.5 s guess outright. After that it is a running
        // average weighted 0.7 old and 0.3 new, so a prior 2.0 s and a new 1.0 s give 1.7 s. The
        // stopwatch covers the upload and the response read.
        _seconds = _hasMeasuredSeconds ? _seconds * 0.7 + sent.Elapsed.TotalSeconds * 0.3
                                       : sent.Elapsed.TotalSeconds;
        _hasMeasuredSeconds = true;
        // This assumes the 16 kHz rate that Wav.Encode was given. 48000 samples is 3 s, so the
        // fallback cost is 0.00012.
        var duration = samples.Length / (double)Wav.SampleRate;
        // Provider usage is the preferred amount; without it, charge the per-second estimate.
        var cost = Number(reply?["usage"]?["cost"]) ?? decimal.Ceiling((decimal)duration) * PricePerSecond;
        return new Transcript(reply?["text"]?.GetValue<string>()?.Trim() ?? "",
            cost, "OpenRouter");
        static decimal? Number(JsonNode? node)
        {
            if (node is not JsonValue value) return null;
            // Tried in this order: an exact decimal, then a finite double, then an
            // invariant-culture numeric string. Anything else counts as no reported cost.
            if (value.TryGetValue(out decimal exact)) return exact;
            if (value.TryGetValue(out double approx) && double.IsFinite(approx)) return (decimal)approx;
            return value.TryGetValue(out string? text) && decimal.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }
    }

    /// <summary>$0.00004 per second of audio.</summary>
    public static readonly decimal PricePerSecond = 0.00004M;
}
