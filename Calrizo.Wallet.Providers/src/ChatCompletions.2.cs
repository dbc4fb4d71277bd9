/*
 * Builds the response_format object that confines a model's answer to a fixed list of strings, and
 * reads the parts of a chat-completion reply: the chosen answer, the first choice, token counts
 * and billed cost. ExtractChoice tries the message content first, as a JSON object with an answer
 * field and then as plain text, and only after that the reasoning fields. Missing or unreadable
 * values come back as null or zero rather than throwing.
 */
namespace Calrizo.Wallet.Providers;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

/// <summary>Builds and reads OpenAI-compatible chat-completion messages.</summary>
internal static class ChatCompletions
{
    /// <summary>Strict structured output: the answer must be exactly one of <paramref name="choices"/>.</summary>
    public static JsonObject ChoiceSchema(IReadOnlyList<string> choices) => new()
    {
        ["type"] = "json_schema",
        ["json_schema"] = new JsonObject
        {
            ["name"] = "answer",
            ["strict"] = true,
            ["schema"] = new JsonObject
            {
                ["type"] = "object",
                ["properties"] = new JsonObject
                {
                    ["answer"] = new JsonObject
                    {
                        ["type"] = "string",
                        ["enum"] = new JsonArray(choices.Select(c => (JsonNode)JsonValue.Create(c)).ToArray())
                    }
                },
                ["required"] = new JsonArray("answer"),
                ["additionalProperties"] = false
            }
        }
    };

    /// <summary>Structured field from JSON content → verbatim match → reasoning fallback.</summary>
    public static string? ExtractChoice(JsonNode? message, IReadOnlyList<string> choices)
    {
        var content = Str(message?["content"]);
        var picked = FromJson(content, choices) ?? Texts.MatchChoice(content ?? "", choices);
        if (picked is not null) return picked;

        // Reached only when content gives no match; reasoning_content is preferred, and reasoning
        // is read only when reasoning_content is absent or not a string.
        var reasoning = Str(message?["reasoning_content"]) ?? Str(message?["reasoning"]);
        return FromJson(reasoning, choices) ?? Texts.MatchChoice(reasoning ?? "", choices);
    }

    private static string? FromJson(string? text, IReadOnlyList<string> choices)
    {
        // Text without a double quote cannot hold a JSON string property, so the parse and its
        // possible exception are skipped.
        if (string.IsNullOrWhiteSpace(text) || !text.Contains('"')) return null;
        try
        {
            return JsonNode.Parse(text) is JsonObject o
                && o["answer"] is JsonValue v
                && v.TryGetValue<string>(out var answer)
                    ? Texts.MatchChoice(answer, choices)
                    : null;
        }
        catch (JsonException)
        {
            // Malformed JSON is not an error here; ExtractChoice then matches the same text as
            // plain words.
            return null;
        }
    }

    /// <summary>First element of choices[] in a non-streaming reply, or null.</summary>
    public static JsonNode? First(JsonNode? reply)
        => reply?["choices"] is JsonArray c && c.Count > 0 ? c[0] : null;

    /// <summary>
    /// A missing or non-integer count reads as 0.
    /// </summary>
    public static (int Input, int Output) Tokens(JsonNode? usage) => (Int(usage?["prompt_tokens"]), Int(usage?["completion_tokens"]));

    public const decimal MaxCost = 1000m;

    /// <summary>Native billed cost in credits. Providers encode it as JSON number, decimal string or scientific notation.</summary>
    public static decimal? Cost(JsonNode? usage)
    {
        if (usage?["cost"] is not JsonValue value) return null;
        // An exact decimal is kept as read; a negative or over-cap value returns null at once,
        // without trying the other forms.
        if (value.TryGetValue<decimal>(out var number)) return number is >= 0m and <= MaxCost ? number : null;
        if (value.TryGetValue<double>(out var real)
            && double.IsFinite(real) && real is >= 0 and <= (double)MaxCost)
            return (decimal)real;
        // Float style with the invariant culture accepts strings such as "1.5E-4", which parses to
        // 0.00015.
        if (value.TryGetValue<string>(out var text)
            && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
            && parsed is >= 0m and <= MaxCost)
            return parsed;
        return null;
    }

    public static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    private static int Int(JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
}
