/*
 * Transcribes a buffer of float samples by sending it as base64 WAV input audio on a non-streaming
 * chat completion to an OpenAI-compatible endpoint, then strips any think block and any leading
 * language tag from the reply. The constructor normalises the endpoint, appending /v1 for ollama,
 * and records whether the host is loopback. That flag drives the name, the state text and whether
 * warming does anything. WarmAsync and TranscribeAsync share one semaphore, so each instance runs
 * one request at a time. Both go through ChatAsync, which stores a short last error when a call
 * fails.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calrizo.Wallet.Audio;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>One local model that transcribes audio, served by an OpenAI-compatible runtime the user already runs.</summary>
/// <remarks>
/// The recording goes up as input audio on a chat completion and the transcript comes back as the reply, possibly
/// opened with <c>language English&lt;asr_text&gt;</c>.
/// </remarks>
public sealed class OpenAiCompatibleSpeechSource : ISpeechSource, ILiveness, IWarmable
{
    private const int MaxAnswerTokens = 2048;
    private const int MaxError = 200;
    /// <summary>
    /// Cap on the reply body handed to BoundedHttp.ReadJsonAsync; the same cap applies to error
    /// bodies.
    /// </summary>
    private const int MaxReplyBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Samples are taken to be at this rate: it sets the WAV header, the clip length used for
    /// max_tokens and the number of silent samples used for warm-up.
    /// </summary>
    private const int SampleRate = 16000;

    private readonly HttpClient _http;
    private readonly string _kind;
    private readonly Uri _base;
    private readonly bool _loopback;
    private readonly string _displayModel;
    private readonly IReadOnlyList<string>? _languages;
    /// <summary>
    /// One gate for warm-up and transcription, so a warm-up never overlaps a real request.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    /// <summary>
    /// Stays at the 1.0 default until the first successful transcription replaces it with a
    /// measured time.
    /// </summary>
    private double _seconds = 1.0;
    private bool _hasMeasuredSeconds;
    /// <summary>
    /// Short reason from the most recent failed ChatAsync call; shown by StateText and cleared only
    /// by a successful transcription.
    /// </summary>
    private string? _lastError;

    public OpenAiCompatibleSpeechSource(string kind, string model, string? label, string? endpoint,
        IReadOnlyList<string>? languages, HttpClient http)
    {
        _kind = kind;
        Model = model;
        _displayModel = SourceLabels.Clean(model) ?? "model";
        _http = http;

        var value = endpoint?.Trim();
        // A null, empty or whitespace endpoint falls back to the default for the kind.
        var url = value is { Length: > 0 } ? value : OpenAiCompatibleSource.DefaultEndpoint(kind);
        if (kind.Equals("ollama", StringComparison.OrdinalIgnoreCase) &&
            !url.TrimEnd('/').EndsWith("/v1", StringComparison.OrdinalIgnoreCase))
        {
            url = url.TrimEnd('/') + "/v1";
        }
        // The check runs after /v1 is appended, so it validates the URL that is actually used.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsed) ||
            parsed.Scheme is not ("http" or "https") || string.IsNullOrWhiteSpace(parsed.Host))
        {
            throw new ArgumentException("The endpoint must be an absolute http or https URL.", nameof(endpoint));
        }
        _loopback = OpenAiCompatibleSource.IsLoopback(parsed.Host);

        // The trailing slash matters: relative to .../v1/, chat/completions resolves to
        // .../v1/chat/completions, whereas without it the v1 segment would be replaced.
        _base = new Uri(url.TrimEnd('/') + "/", UriKind.Absolute);
        Label = SourceLabels.Clean(label) ?? _displayModel;
        // Copies the caller's list, and an empty list is stored as null.
        _languages = languages is { Count: > 0 } ? languages.ToArray() : null;
    }

    public string Model { get; }
    public string Label { get; }

    /// <summary>Where it answers, without a trailing slash.</summary>
    public string? Endpoint => _base.ToString().TrimEnd('/');

    public string Id => OpenAiCompatibleSource.MakeId(_kind, Model, Endpoint, "audio.transcribe");
    public string RuntimeName => LocalRuntimes.Name(_kind, Endpoint);
    public string Name => $"{Label ?? Model} · {(_loopback ? "this computer" : _base.IdnHost)}";
    public string Runs => _loopback ? "this-device" : $"another computer ({_base.IdnHost})";
    public string? ProviderKind => _loopback ? "local-model" : "home-server";
    /// <remarks>What the user chose to hint with.</remarks>
    public IReadOnlyList<string>? Languages => _languages;
    public int LanguageCount => _languages?.Count ?? 0;
    public bool Paid => false;
    public double ApproxSeconds => _seconds;
    public bool HasMeasuredSeconds => _hasMeasuredSeconds;

    public bool? Up { get; set; }
    public bool? Listed { get; set; }
    public string? UnavailableReason { get; private set; }

    /// <summary>
    /// An unavailable reason outranks everything, then a missing model or an explicit Listed ==
    /// false; Listed == null still counts as ready.
    /// </summary>
    public SourceState State => !string.IsNullOrWhiteSpace(UnavailableReason) ? SourceState.Unavailable
        : string.IsNullOrWhiteSpace(Model) || Listed == false ? SourceState.NotOffered
        : SourceState.Ready;

    /// <summary>
    /// Among ready states, a runtime known to be down is reported before any last error.
    /// </summary>
    public string? StateText => State switch
    {
        SourceState.Unavailable => "unavailable: " + UnavailableReason,
        SourceState.NotOffered => string.IsNullOrWhiteSpace(Model)
            ? "no model chosen yet"
            : RuntimeName + " does not offer " + Model,
        _ when Up == false => ((_loopback ? RuntimeName : $"another computer ({_base.IdnHost})")) + " is not running",
        _ when _lastError is not null => "last call failed: " + _lastError,
        _ => !_loopback && Up == true ? "ready on another computer (" + _base.IdnHost + ")"
            : Up == true ? "ready · " + RuntimeName : "ready when " + RuntimeName + " runs",
    };

    internal void MarkUnavailable(string reason) => UnavailableReason = reason;
    internal void MarkAvailable() => UnavailableReason = null;

    public decimal EstimateCost(double clipSeconds) => 0m;

    public async Task WarmAsync(string? language)
    {
        if (string.IsNullOrWhiteSpace(Model))
        {
            throw new InvalidOperationException("no model chosen in the settings");
        }

        // Only on this computer: three seconds of silence, so the first real transcription does not wait for the model to load.
        if (!_loopback)
        {
            return;
        }

        // No token here, so a warm-up waits for a running transcription to finish.
        await _one.WaitAsync().ConfigureAwait(false);
        try
        {
            // WarmAsync takes no cancellation token, so this alone bounds the warm-up; its reply
            // is discarded.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // 16000 × 3 = 48000 zero samples, which is three seconds of silence.
            await ChatAsync(new float[SampleRate * 3], language, timeout.Token).ConfigureAwait(false);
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

        await _one.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var timer = Stopwatch.StartNew();
            // Takes the first choice's message content; a reply without it becomes an empty
            // transcript rather than an error.
            var answer = Clean(ChatCompletions.Str(ChatCompletions.First(await ChatAsync(samples, language, ct).ConfigureAwait(false))?["message"]?["content"]) ?? "");
            _lastError = null;
            var took = timer.Elapsed.TotalSeconds;
            // Exponential smoothing: with a previous 2.0 s and a new 4.0 s, the estimate becomes
            // 2.0 × 0.7 + 4.0 × 0.3 = 2.6 s.
            _seconds = _hasMeasuredSeconds ? _seconds * 0.7 + took * 0.3 : took;
            _hasMeasuredSeconds = true;
            return new(answer, 0m, RuntimeName + " · " + _displayModel + " · " + took.ToString("0.0", CultureInfo.InvariantCulture) + " s");
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>The text of a reply, without a <c>&lt;think&gt;</c> block and without the leading <c>language …&lt;asr_text&gt;</c> tag.</summary>
    internal static string Clean(string answer)
    {
        // The think block is removed first so that the anchored tag match can see the start:
        // "<think>x</think> language English<asr_text>Hello" becomes "Hello".
        var body = Think.Replace(answer, "").Trim();
        return AsrTag.Replace(body, "").Trim();
    }

    private async Task<JsonNode?> ChatAsync(float[] samples, string? language, CancellationToken ct)
    {
        var seconds = (double)samples.Length / SampleRate;
        var content = new JsonArray
        {
            new JsonObject
            {
                ["type"] = "input_audio",
                ["input_audio"] = new JsonObject
                {
                    ["data"] = Convert.ToBase64String(Wav.Encode(samples, SampleRate)),
                    ["format"] = "wav",
                },
            },
        };

        if (Instruction(language) is { } prompt)
        {
            content.Add(new JsonObject { ["type"] = "text", ["text"] = prompt });
        }

        // For a 10-second clip, max_tokens is ceil(160) + 64 = 224; the 3-second warm-up gives 48
        // + 64 = 112, and clips longer than about 124 seconds hit the 2048 cap.
        var request = new JsonObject
        {
            ["model"] = Model,
            ["messages"] = new JsonArray(new JsonObject { ["role"] = "user", ["content"] = content }),
            ["temperature"] = 0,
            // About 16 tokens a second of audio plus room; a runaway repeat stops at the cap.
            ["max_tokens"] = Math.Clamp((int)Math.Ceiling(seconds * 16) + 64, 64, MaxAnswerTokens),
            ["stream"] = false,
            
            // Thinking off: `Clean` strips a <think> block anyway, so thinking would only add to the wait.
            ["chat_template_kwargs"] = new JsonObject { ["enable_thinking"] = false },
        };

        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(_base, "chat/completions"))
        {
            Content = new StringContent(request.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        HttpResponseMessage response;
        try
        {
            // Headers only, so the body is then read through the size-bounded reader and not
            // buffered whole.
            response = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException problem)
        {
            // Only transport failures are caught; cancellation passes through without setting a
            // last error.
            _lastError = "no answer from " + RuntimeName;
            throw new HttpRequestException(RuntimeName + " did not answer: " + problem.Message, problem);
        }
        using (response)
        {
            // The body is read before the status check so that an error reply's message can be
            // reported.
            var body = await BoundedHttp.ReadJsonAsync(response, ct, MaxReplyBytes).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // The message, not the whole body.
                var why = ErrorOf(body);
                // The stored reason keeps only the status code, while the exception also carries
                // the server's message.
                _lastError = "HTTP " + ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture);
                throw new HttpRequestException(RuntimeName + " answered HTTP " +
                    ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture) + (why is null ? "" : ": " + why));
            }

            try
            {
                return JsonNode.Parse(body);
            }
            catch (JsonException)
            {
                _lastError = "not JSON";
                throw new HttpRequestException(RuntimeName + " answered something that is not JSON");
            }
        }
    }

    /// <summary>The prompt that goes with the audio: the language by name when it is known, so the model neither guesses nor translates.</summary>
    internal static string? Instruction(string? language)
    {
        if (language is null)
        {
            return "Transcribe this audio exactly as spoken, in the language of the speaker. Output only the transcription, nothing else.";
        }

        var name = Vocabulary.LanguageName(language);
        // Only these three codes get the Cyrillic hint; other languages get their name alone.
        var script = language is "ru" or "uk" or "be" ? " (write it in Cyrillic)" : "";
        return $"The audio is in {name}{script}. Transcribe it word for word in {name}, exactly as spoken. " +
            "Do not translate. Output only the transcription, nothing else.";
    }

    /// <summary>
    /// Lazy and Singleline, so a block spanning several lines is removed, and two separate blocks
    /// are removed without the text between them.
    /// </summary>
    private static readonly Regex Think = new(@"<think>.*?</think>", RegexOptions.Singleline | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>The tag a reply may open with: <c>language English&lt;asr_text&gt;</c>.</summary>
    /// <remarks>Only at the start, and only the tag, so the transcription after it stays.</remarks>
    private static readonly Regex AsrTag = new(@"^\s*language\s+[^<\s]*\s*<asr_text>", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private static string? ErrorOf(string body)
    {
        try
        {
            // The error may be an object with a message or a bare string; the object's message is
            // preferred.
            var error = JsonNode.Parse(body)?["error"];
            var given = ChatCompletions.Str((error as JsonObject)?["message"]) ?? ChatCompletions.Str(error);
            if (string.IsNullOrWhiteSpace(given))
            {
                return null;
            }

            // Control characters become spaces and runs of whitespace collapse to one, so "bad\n\n
            // input" becomes "bad input" before the cut at 200 characters.
            given = string.Join(' ', new string(given.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
            return given.Length > MaxError ? given[..MaxError] : given;
        }
        catch (JsonException)
        {
            // A non-JSON error body simply gives no detail after the status code.
            return null;
        }
    }
}
