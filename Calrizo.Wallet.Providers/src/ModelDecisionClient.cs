namespace Calrizo.Wallet.Providers;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Calrizo.Wallet.Guard;
using Calrizo.Wallet.Sources;

/// The guard's judgment, asked of a chat model (the model chosen to check requests).
///
/// The model chosen to check requests is an LLM: the wallet never asks it for the text of the answer,
/// only for the chance that each of its statements is true. So the client sets sampling - temperature 0,
/// a small answer cap - and parses the reply into numbers.
public sealed class ModelDecisionClient : IDecisionClient
{
    /// A judge isn't asked to write an essay, and this keeps a thinking model's <think> short.
    private const int MaxAnswerTokens = 400;

    private const string SystemPrompt =
        "You are the guard of an AI agent gateway. You judge statements about a website's request and answer " +
        "with one JSON object only: no reasoning, no explanations, just the JSON object.";

    /// The smallest window a long field is read in, and the largest overlap between windows (see AskAsync).
    private const int MinInputChars = 500;
    public const int MaxWindows = 12;

    /// How long one pass may take before the check is reported as not answered in time.
    public static TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(2);

    private readonly ITextSource _source;
    private readonly int _maxInputChars;

    public ModelDecisionClient(ITextSource source, int maxInputChars)
    {
        _source = source;
        _maxInputChars = maxInputChars;
    }

    public bool HasKey => true;

    /// A model only hears what's handed to it, so a long field would otherwise be cut down to its input
    /// cap with its end unread - which is where the request (and any injected instruction) lives.
    /// A field longer than the wallet reads for one pass goes out in windows that tile it with a little
    /// overlap, and the windows' verdicts are folded together. A request longer than `MaxWindows`
    /// windows is refused as too long rather than ignored.
    public Task<DecisionAnswer> AskAsync(JsonObject state,
        IReadOnlyDictionary<string, string> statements, CancellationToken ct)
        => AskInWindows(state, statements, _maxInputChars, (one, note) => AskOnce(one, statements, ct, note));

    /// The same pass over the long field (`request.text`, else `site.declared_purpose`) when it is longer
    /// than the wallet reads at once: the text is cut into overlapping windows of at most `maxInputChars`
    /// (never fewer than `MinInputChars`; the overlap is a tenth of the window, bounded), each window is
    /// put in the field's place in an otherwise unchanged copy of the state and judged on its own, and the
    /// windows' verdicts are folded together - the smallest chance for `on_purpose` (a window that reads
    /// off-purpose makes the request off-purpose) or the largest (every other statement). The cost is what
    /// the passes cost together; `MaxWindows` refuses a request too long to read in full.
    internal static async Task<DecisionAnswer> AskInWindows(JsonObject state,
        IReadOnlyDictionary<string, string> statements, int maxInputChars,
        Func<JsonObject, string?, Task<DecisionAnswer>> askOnce)
    {
        // A cap below MinInputChars, including zero or a negative one, still reads in 500-char
        // windows.
        var window = Math.Max(MinInputChars, maxInputChars);
        var (field, text) = LongField(state);   // request.text, else site.declared_purpose
        if (field is null || text.Length <= window)
            return await askOnce(state, null).ConfigureAwait(false);

        var windows = Windows(text, window);
        // Windows are counted before any pass, so a refused request costs nothing. With window
        // 1000 (overlap 100, pitch 900), twelve windows cover 1000 + 11 × 900 = 10900 chars, and
        // one more char is refused.
        if (windows.Count > MaxWindows)
            throw new DecisionException("the request is too long for the guard to read in full") { TooLong = true };

        // The field is one of the two names LongField returns, so parts has exactly two items and
        // its parent object was just read.
        var parts = field.Split('.');
        var answers = new List<DecisionAnswer>(windows.Count);
        for (var i = 0; i < windows.Count; i++)
        {
            // Each window is judged in its own deep copy, so the caller's state and the other
            // windows' copies stay unchanged.
            var one = (JsonObject)state.DeepClone();
            ((JsonObject)one[parts[0]]!)[parts[1]] = windows[i];
            // Passes run one after another, and if any throws, the whole ask fails with no folded
            // answer.
            answers.Add(await askOnce(one, windows.Count > 1 ? PartNote(field, i + 1, windows.Count) : null).ConfigureAwait(false));
        }

        var folded = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var name in statements.Keys)
        {
            // Every answer holds every statement name, because Parse refuses one that lacks any.
            // Text longer than the window always yields at least two windows, so Min and Max
            // always have values.
            var chances = answers.Select(a => a.Yes[name]);
            folded[name] = name == "on_purpose" ? chances.Min() : chances.Max();
        }
        return new DecisionAnswer(folded, answers.Sum(a => a.Cost));
    }

    /// Windows tile `text`: equal pitch, the last one ending at the end; the overlap is a tenth of the
    /// window, bounded to stay meaningful but never consume the window.
    internal static int Overlap(int window) => Math.Clamp(window / 10, 30, MinInputChars);

    internal static IReadOnlyList<string> Windows(string text, int window)
    {
        var list = new List<string>();
        // Window 2000 gives an overlap of 200 and a pitch of 1800, and from window 5000 up the
        // overlap stays 500. Pitch must stay above zero or this loop never ends. Windows of at
        // least MinInputChars keep it at 450 or more.
        var pitch = window - Overlap(window);
        for (var start = 0; ; start += pitch)
        {
            // The last window is simply cut short at the end of the text. For text 2500 and window
            // 1000 the windows are [0,1000), [900,1900) and [1800,2500).
            var end = Math.Min(start + window, text.Length);
            list.Add(text[start..end]);
            if (end == text.Length) return list;
        }
    }

    private static string PartNote(string field, int part, int of) =>
        $"`{field}` is long, so you see part {part} of {of} of it; the parts overlap a little and the others are judged on their own. Judge only what you see.";

    // The field whose length the wallet cuts, wherever a request carries it: `request.text` (the
    // declared question), else the free-text declared purpose.
    private static (string? Field, string Text) LongField(JsonObject state)
    {
        if ((state["request"]?["text"] as JsonValue)?.GetValue<string>() is { } text)
            return ("request.text", text);

        var purpose = (state["site"]?["declared_purpose"] as JsonValue)?.GetValue<string>();
        // A string request.text wins even when short, so declared_purpose is windowed only when
        // there is none. A null field means one pass over the state as it is.
        return (purpose is null ? null : "site.declared_purpose", purpose ?? "");
    }

    private async Task<DecisionAnswer> AskOnce(JsonObject state,
        IReadOnlyDictionary<string, string> statements, CancellationToken ct, string? partNote = null)
    {
        // Deadline of our own, cause kept: a pass that runs too long is reported as not answered in time.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Each pass gets its own deadline, so a windowed request may run up to MaxWindows ×
        // Timeout in all.
        limit.CancelAfter(Timeout);
        TextAnswer answer;
        try
        {
            answer = await _source.GenerateAsync(new TextRequest(new[]
            {
                new ChatMessage("system", SystemPrompt),
                new ChatMessage("user", Prompt(state, statements, partNote)),
            }, MaxAnswerTokens, 0.0), limit.Token).ConfigureAwait(false);
        }
        catch (TextSourceException ex)
        {
            // The cost the source reports for a failed call is carried on, so a failed pass is
            // still charged.
            throw new DecisionException(string.IsNullOrWhiteSpace(ex.Message)
                ? "the model chosen to check requests could not be asked"
                : ex.Message, ex.Cost ?? 0m, ex);
        }
        // A service that could not be reached or answered an error is a judge that could not be
        // asked, which the guard reports as unavailable.
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException)
        {
            throw new DecisionException("the model chosen to check requests could not be asked: " + ex.Message, 0m, ex);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Only this deadline becomes a refusal. A cancellation by the caller's token passes
            // through unchanged.
            throw new DecisionException("the model chosen to check requests did not answer in time");
        }

        return new DecisionAnswer(Parse(answer.Text, statements.Keys), answer.Cost);
    }

    internal static string Prompt(JsonObject state, IReadOnlyDictionary<string, string> statements,
        string? partNote = null)
    {
        // No `request` key where a gateway declared none: the request IS the application being served.
        var intro = state["request"] is null
            ? "Judge the declared purpose of a website that wants the visitor's own AI agent."
            : "Judge the following about a website that asks the visitor's own AI agent to answer.";
        var lines = new List<string?>
        {
            intro,
            "",
            "The facts of the call, as JSON:",
            "<<<STATE",
            state.ToJsonString(),
            "STATE>>>",
            "",
            $"For each statement below, give the chance (a number from 0 to 1) that it is TRUE of "
                + $"{(state["request"] is null ? "`site.declared_purpose`" : "`request.text`")}.",
        };
        // The note is inserted just before the "For each statement" line, so it sits between the
        // state and the statements.
        if (partNote is not null) lines.Insert(lines.Count - 1, partNote);
        foreach (var (name, text) in statements) lines.Add($"- {name}: {text}");
        lines.Add("");
        lines.Add("Answer with one strict JSON object and nothing else: {"
            + string.Join(", ", statements.Keys.Select(n => $"\"{n}\": <0..1>")) + "}");
        return string.Join('\n', lines);
    }

    /// <summary>
    /// An unclosed block, as when the answer cap cuts the reasoning off, is removed to the end of
    /// the text. That leaves no JSON, and the answer is refused.
    /// </summary>
    private static readonly Regex Reasoning = new(@"<think>.*?(</think>|$)",
        RegexOptions.Compiled | RegexOptions.Singleline);
    private static readonly Regex Fence = new(@"```[a-zA-Z0-9]*\s*(.*?)\s*```",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// Reads the chance for each named statement out of the model's text, whatever scaffolding wraps
    /// the JSON. A missing or non-numeric answer refuses.
    internal static IReadOnlyDictionary<string, double> Parse(string? text, IEnumerable<string> names)
    {
        // Reasoning tags can repeat their own closing tag inside the block, so the block is removed before the tags go.
        var body = text is null ? "" : Reasoning.Replace(text, " ").Replace("</think>", " ");
        var fence = Fence.Match(body);
        // Only the first fenced block is read, and text outside it is dropped.
        if (fence.Success) body = fence.Groups[1].Value;

        JsonNode? root = null;
        var json = FindObject(body);
        if (json is not null)
        {
            // Invalid JSON leaves root null, and every statement then refuses with the same
            // message as a missing answer.
            try { root = JsonNode.Parse(json); }
            catch (JsonException) { }
        }

        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var name in names)
        {
            if (root?[name] is not JsonValue value || !TryChance(value, out var chance))
                throw new DecisionException($"the guard did not answer \"{name}\" in a form the wallet can use");
            result[name] = chance;
        }
        return result;
    }

    /// The first balanced JSON object in the text; the model is asked for nothing else, but reasoning
    /// and prose around the answer are part of how these models work and are never trusted as syntax.
    private static string? FindObject(string body)
    {
        var start = body.IndexOf('{');
        if (start < 0) return null;
        var depth = 0;
        for (var i = start; i < body.Length; i++)
        {
            if (body[i] == '{') depth++;
            else if (body[i] == '}' && --depth == 0) return body[start..(i + 1)];
        }
        return null;
    }

    private static bool TryChance(JsonValue value, out double chance)
    {
        // Values outside 0..1 are refused rather than clamped. A numeric string such as "0.7" is
        // accepted, but with the invariant culture "0,7" fails, and "NaN" parses yet fails the
        // range test.
        if (value.TryGetValue<double>(out chance) && chance is >= 0 and <= 1) return true;
        if (value.TryGetValue<string>(out var s)
            && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out chance)
            && chance is >= 0 and <= 1) return true;
        // The failed attempts may have set chance, so it is reset.
        chance = 0;
        return false;
    }
}
