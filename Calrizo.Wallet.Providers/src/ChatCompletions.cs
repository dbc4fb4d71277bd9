using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// The moving parts of an OpenAI-shaped chat completion, all of them pure, written down once so that every source reads requests and replies the same way.</summary>
internal static class ChatCompletions
{
    /// <summary>
    /// A strict JSON schema whose only property, answer, must be one of the choices, in the
    /// response_format shape of OpenAI-style APIs.
    /// </summary>
    public static JsonObject ChoiceSchema(IReadOnlyList<string> choices)
        => new()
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
                        ["answer"] = new JsonObject { ["type"] = "string", ["enum"] = new JsonArray(choices.Select(c => (JsonNode)JsonValue.Create(c!)!).ToArray()) },
                    },
                    ["required"] = new JsonArray("answer"),
                    ["additionalProperties"] = false,
                },
            },
        };

    /// <summary>
    /// The enumerated answer, taken either way the model may give it: the JSON the schema asks for, or the choice named in prose. The content is read first, then the reasoning.
    /// </summary>
    public static string? ExtractChoice(JsonNode? message, IReadOnlyList<string> choices)
    {
        var content = Content(message?["content"]);
        // When the content is not JSON with an answer field, the choice is looked for in the
        // prose. The reasoning is read only when both give nothing.
        var fromContent = FromJson(content, choices) ?? Texts.MatchChoice(content ?? "", choices);
        if (fromContent is not null)
        {
            return fromContent;
        }

        // reasoning_content is preferred over reasoning when both are present.
        var reasoning = Str(message?["reasoning_content"]) ?? Str(message?["reasoning"]);
        return FromJson(reasoning, choices) ?? Texts.MatchChoice(reasoning ?? "", choices);
    }

    private static string? FromJson(string? text, IReadOnlyList<string> choices)
    {
        // Text without a quote cannot hold a JSON string answer, so parsing is skipped.
        if (string.IsNullOrWhiteSpace(text) || !text.Contains('"'))
        {
            return null;
        }

        try
        {
            // The parsed value still goes through the same choice matching as prose rather than
            // being returned as it stands.
            return (JsonNode.Parse(text) as JsonObject)?["answer"] is JsonValue answer && answer.TryGetValue<string>(out var value)
                ? Texts.MatchChoice(value, choices)
                : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null when choices is missing, not an array, or empty.
    /// </summary>
    public static JsonNode? First(JsonNode? reply)
        => reply?["choices"] is JsonArray choices && choices.Count > 0 ? choices[0] : null;

    /// <summary>Whether the reply carries a drawn image: an images field that is there but empty does not count, and the drawing's tokens are the other test.</summary>
    public static bool Drew(JsonNode? message, JsonNode? usage)
        => message?["images"] is JsonArray images && images.Count > 0
           || Int(usage?["completion_tokens_details"]?["image_tokens"]) > 0;

    /// <summary>Tokens both ways, as the provider counted them.</summary>
    public static (int Input, int Output) Tokens(JsonNode? usage)
        => (Int(usage?["prompt_tokens"]), Int(usage?["completion_tokens"]));

    /// <summary>
    /// What the provider says it spent, in dollars, when it says so, whether as a number or as a string. Null when the reply says nothing, or names an amount below zero or above <see cref="MaxCost"/>.
    /// </summary>
    public static decimal? Cost(JsonNode? usage)
    {
        if (usage?["cost"] is not JsonValue value)
        {
            return null;
        }

        if (value.TryGetValue<decimal>(out var cost))
        {
            return cost is >= 0 and <= MaxCost ? cost : null;
        }

        // Range and finiteness are checked before the cast, which would otherwise throw for NaN,
        // infinities or values past decimal's range.
        if (value.TryGetValue<double>(out var price) && double.IsFinite(price) && price is >= 0 and <= (double)MaxCost)
        {
            return (decimal)price;
        }

        // Invariant culture, so "0.0012" reads the same under any locale. NumberStyles.Float also
        // accepts "1.2E-3".
        return value.TryGetValue<string>(out var text) && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var amount) && amount is >= 0 and <= MaxCost ? amount : null;
    }

    /// <summary>The largest cost taken as read: nothing past a figure that large is kept, and no overflow in the sum later.</summary>
    public const decimal MaxCost = 1000m;

    public static string? Str(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>Text as strings or as a list of parts, which is how several APIs return it; images and anything else without text are skipped.</summary>
    public static string? Content(JsonNode? node)
    {
        if (Str(node) is { } text)
        {
            return text;
        }

        if (node is not JsonArray parts)
        {
            return null;
        }

        var joined = new StringBuilder();
        foreach (var part in parts)
        {
            if (Str(part) is { } plain)
            {
                joined.Append(plain);
            }
            else if (Str(part?["type"]) is not { } type || type is "text" or "output_text")
            {
                joined.Append(Str(part?["text"]) ?? "");
            }
        }

        // Null, not empty, when no part had text.
        return joined.Length > 0 ? joined.ToString() : null;
    }

    /// <summary>
    /// Missing or non-integer values count as zero.
    /// </summary>
    private static int Int(JsonNode? node)
        => node is JsonValue value && value.TryGetValue<int>(out var number) ? number : 0;
}
