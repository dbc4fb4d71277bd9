/*
 * Sends each recognition to an OpenAI-compatible chat-completions server as one user message: a
 * base64 WAV of the samples plus a text instruction. The first choice's message content is cleaned
 * into a Transcript. The constructor fixes the endpoint once, adding /v1 for ollama and ending the
 * base with a slash. WarmAsync and TranscribeAsync share a one-permit semaphore and both go
 * through ChatAsync, which records _lastError whenever a call fails. State and StateText are
 * computed from UnavailableReason, which is set through MarkUnavailable and MarkAvailable, and
 * from Up, Listed and Loaded, which are assigned from outside.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// Speech recognition through a chat-completions endpoint that accepts audio: ollama,
/// LM Studio or any server that speaks that protocol, on this computer or on another one.
///
/// Runs one recognition at a time.
/// </summary>
public sealed class OpenAiCompatibleSpeechSource : ISpeechSource, ILiveness, ILoadCheck, IWarmable
{
    // Upper bound on the answer, so a model that keeps repeating itself cannot run on
    // indefinitely.
    private const int MaxAnswerTokens = 2048;

    private readonly HttpClient _http;
    private readonly string _kind;
    private readonly Uri _base;
    private readonly bool _loopback;
    private readonly string _displayModel;
    private readonly IReadOnlyList<string>? _languages;
    /// <summary>
    /// One permit, so a warm-up and a transcription, or two transcriptions, never reach the server
    /// at the same time.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);

    /// <summary>
    /// Stays at 1.0 until the first transcription succeeds, then becomes a running average of call
    /// times.
    /// </summary>
    private double _seconds = 1.0;
    private bool _hasMeasuredSeconds;
    /// <summary>
    /// Set by ChatAsync on any failure it recognises and cleared only by a successful
    /// transcription; a successful warm-up leaves it as it was.
    /// </summary>
    private string? _lastError;

    public OpenAiCompatibleSpeechSource(string kind, string model, string? label, string? endpoint,
        IReadOnlyList<string>? languages, HttpClient http)
    {
        _kind = kind;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        _http = http;

        var endpointClean = endpoint?.Trim();
        // An empty or whitespace endpoint falls back to the default address for this kind.
        var raw = string.IsNullOrEmpty(endpointClean) ? OpenAiCompatibleSource.DefaultEndpoint(kind) : endpointClean;
        // An ollama URL copied without /v1.
        if (kind.Equals("ollama", StringComparison.OrdinalIgnoreCase)
            && !raw.TrimEnd('/').EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw.TrimEnd('/') + "/v1";
        }
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new ArgumentException("The endpoint must be an absolute http or https URL.", nameof(endpoint));
        }

        _loopback = OpenAiCompatibleSource.IsLoopback(uri.Host);
        _base = new Uri(raw.TrimEnd('/') + "/", UriKind.Absolute);
        Label = SourceLabels.Clean(label) ?? _displayModel;
        // The spread copies the caller's list; an empty list becomes null, so LanguageCount
        // reports 0.
        _languages = languages is { Count: > 0 } ? [.. languages] : null;
    }

    public string Model { get; }

    /// <summary>Set once at construction.</summary>
    public string Label { get; }

    /// <summary>The endpoint in the shape that reads (no trailing slash).</summary>
    public string Endpoint => _base.ToString().TrimEnd('/');

    /// <summary>
    /// Built from the normalised Endpoint, so endpoints that differ only by a trailing slash, or by
    /// an ollama /v1 that was added here, give the same Id.
    /// </summary>
    public string Id => OpenAiCompatibleSource.MakeId(_kind, Model, Endpoint, "audio.transcribe");

    /// <summary>The name of what is on the other end.</summary>
    public string RuntimeName => LocalRuntimes.Name(_kind, Endpoint);

    public string Name => (Label ?? Model) + " · " + (_loopback ? "this computer" : _base.IdnHost);

    public string Runs => _loopback ? "this-device" : "another computer (" + _base.IdnHost + ")";
    public string ProviderKind => _loopback ? "local-model" : "home-server";
    public IReadOnlyList<string>? Languages => _languages;

    public int LanguageCount => _languages?.Count ?? 0;

    public bool Paid => false;

    public double ApproxSeconds => _seconds;

    public bool HasMeasuredSeconds => _hasMeasuredSeconds;

    /// <summary>
    /// Null means not checked yet; only State and StateText read these three values.
    /// </summary>
    public bool? Up { get; set; }
    public bool? Listed { get; set; }
    public bool? Loaded { get; set; }

    /// <summary>What the running model says about itself right now.</summary>
    public Task<bool?> LoadedNowAsync(CancellationToken ct)
        => LoadState.QueryAsync(_http, _kind, _base, Model, ct);

    /// <summary>What the last probe found wrong, or null when there is nothing to say.</summary>
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// A probe's reason comes first, then a missing model name; only Listed == false, and not null,
    /// counts as the model not being offered.
    /// </summary>
    public SourceState State
        => !string.IsNullOrWhiteSpace(UnavailableReason) ? SourceState.NeedsSetup
         : string.IsNullOrWhiteSpace(Model) ? SourceState.NeedsModel
         : Listed == false ? SourceState.NeedsModel
         : SourceState.Ready;
    /// <summary>
    /// For example, a remote host with Up true and no error reads "ready on another computer
    /// (host)". A local one with Loaded false reads "ready · runtime · not loaded". A recorded
    /// failure is shown ahead of either ready text.
    /// </summary>
    public string StateText
        => State == SourceState.NeedsSetup ? "unavailable: " + UnavailableReason
         : State == SourceState.NeedsModel
            ? (string.IsNullOrWhiteSpace(Model) ? "no model chosen yet" : RuntimeName + " does not offer " + Model)
         : (Up == false ? ((_loopback ? RuntimeName : "another computer (" + _base.IdnHost + ")") + " is not running")
            : _lastError is not null ? "last call failed: " + _lastError
            : !_loopback && Up == true ? "ready on another computer (" + _base.IdnHost + ")"
            : Up == true ? "ready · " + RuntimeName + (Loaded is { } l ? l ? " · loaded" : " · not loaded" : "")
            : "ready when " + RuntimeName + " runs");

    /// <summary>
    /// A null or whitespace reason counts as available, because State tests it with
    /// IsNullOrWhiteSpace.
    /// </summary>
    internal void MarkUnavailable(string? reason) => UnavailableReason = reason;
    internal void MarkAvailable() => UnavailableReason = null;

    public decimal EstimateCost(double clipSeconds) => 0m;

    /// <summary>Puts the model in memory now by sending it three seconds of silence, so the
    /// first word spoken is not the first model call this source makes.</summary>
    public async Task WarmAsync(string? language)
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new InvalidOperationException("no model chosen in the settings");
        }

        // Only a model on this computer is warmed.
        if (!_loopback)
        {
            return;
        }

        // This wait has no token, so a warm-up waits behind any transcription already running.
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            // Warming has no caller token, so this three-minute limit is the only thing that ends
            // a hung call.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // An all-zero buffer of 48000 samples; the answer is discarded, and only the loading
            // of the model matters.
            await ChatAsync(new float[48000], language, cts.Token).ConfigureAwait(false);
        }
        finally
        {
            _one.Release();
        }
    }

    public async Task<Transcript> TranscribeAsync(float[] samples, string? language, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new InvalidOperationException("no model chosen in the settings");
        }

        // If cancellation fires while waiting, the exception is thrown before the try block, so no
        // permit is released that was never taken.
        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var watch = Stopwatch.StartNew();
            // If the choice, message or content is missing, the answer is an empty transcript
            // rather than an error.
            var answer = ChatCompletions.Str(ChatCompletions.First(await ChatAsync(samples, language, ct).ConfigureAwait(false))?["message"]?["content"]) ?? "";
            _lastError = null;

            var seconds = watch.Elapsed.TotalSeconds;
            // For example, an average of 2.0 and a call taking 4.0 give 2.0·0.7 + 4.0·0.3 = 2.6;
            // the first measurement replaces the 1.0 default outright.
            _seconds = _hasMeasuredSeconds ? _seconds * 0.7 + seconds * 0.3 : seconds;
            _hasMeasuredSeconds = true;
            // The cost is always zero, and the detail string shows this call's own time, not the
            // average.
            return new Transcript(Clean(answer), 0m, RuntimeName + " · " + _displayModel + " · " + seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s");
        }
        finally
        {
            _one.Release();
        }
    }

    // Drops any reasoning block, then the language tag some speech models put in front of
    // the transcription.
    internal static string Clean(string answer)
        => AsrTag.Replace(Think.Replace(answer, "").Trim(), "").Trim();

    private async Task<JsonNode?> ChatAsync(float[] samples, string? language, CancellationToken ct)
    {
        // The clip length in seconds decides the token budget below.
        var seconds = samples.Length / (double)Wav.SampleRate;
        var content = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "input_audio",
                ["input_audio"] = new JsonObject { ["data"] = Convert.ToBase64String(Wav.Encode(samples, Wav.SampleRate)), ["format"] = "wav" },
            },
        };
        var instruction = Instruction(language);
        if (instruction is not null)
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = instruction });
        }

        // Budget example: a 10 s clip gives ceil(160) + 64 = 224 tokens, an empty clip gives 64,
        // and clips past (2048 − 64) / 16 = 124 s are capped at MaxAnswerTokens.
        var json = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }),
            ["temperature"] = 0,
            ["max_tokens"] = Math.Clamp((int)Math.Ceiling(seconds * 16) + 64, 64, MaxAnswerTokens),
            ["stream"] = false,
            // Asks models that think before answering to skip it.
            ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false },
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
        {
            Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead hands the body to BoundedHttp. Only HttpRequestException is
            // rewrapped here; a cancellation passes through with _lastError left as it was.
            response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException e)
        {
            _lastError = "no answer from " + RuntimeName;
            throw new HttpRequestException(RuntimeName + " did not answer: " + e.Message, e);
        }

        using (response)
        {
            // The body is read before the status check so that an error reply can supply its
            // message.
            var body = await BoundedHttp.ReadJsonAsync(response, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var what = ErrorOf(body);
                _lastError = "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
                throw new HttpRequestException(RuntimeName + " answered HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)
                    + (what is null ? "" : ": " + what));
            }

            try
            {
                return JsonNode.Parse(body);
            }
            catch (System.Text.Json.JsonException)
            {
                _lastError = "not JSON";
                throw new HttpRequestException(RuntimeName + " answered something that is not JSON");
            }
        }
    }

    /// <summary>
    /// Accepts the error either as an object with a message or as a bare string; a body that is not
    /// JSON yields null.
    /// </summary>
    private static string? ErrorOf(string body)
    {
        try
        {
            var error = JsonNode.Parse(body)?["error"];
            var message = ChatCompletions.Str((error as JsonObject)?["message"]) ?? ChatCompletions.Str(error);
            if (string.IsNullOrWhiteSpace(message))
            {
                return null;
            }
            // One tidy line.
            message = string.Join(' ', new string(message.Select(c => char.IsControl(c) ? ' ' : c).ToArray())
                .Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            // For example, "bad\n  model" becomes "bad model" before this cut to 200 characters.
            return message.Length > 200 ? message[..200] : message;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    // Without a language the model keeps the speaker's; with one, the language is named,
    // and Cyrillic is asked for where it applies.
    internal static string? Instruction(string? language)
    {
        // Without a language, the model is asked to keep whatever language the speaker used.
        if (language is null)
        {
            return "Transcribe this audio exactly as spoken, in the language of the speaker. Output only the transcription, nothing else.";
        }

        var name = Vocabulary.LanguageName(language);
        // Only ru, uk and be get the Cyrillic note, for example "The audio is in <name> (write it
        // in Cyrillic)…".
        var script = language is "ru" or "uk" or "be" ? " (write it in Cyrillic)" : "";
        return $"The audio is in {name}{script}. Transcribe it word for word in {name}, exactly as spoken. Do not translate. Output only the transcription, nothing else.";
    }

    /// <summary>
    /// Anchored at the start: for example "language English&lt;asr_text&gt;Hello" leaves "Hello"
    /// once it is trimmed.
    /// </summary>
    private static readonly Regex AsrTag = new("^\\s*language\\s+[^<\\s]*\\s*<asr_text>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lazy and Singleline, so each think block is removed separately even when it spans lines; an
    /// unclosed &lt;think&gt; stays in the text.
    /// </summary>
    private static readonly Regex Think = new("<think>.*?</think>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
