using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalneBex.Internal;

/// <summary>Tests and readings of single JSON values, with JavaScript's meaning of strings and numbers.</summary>
internal static class JsonValues
{
    /// <summary>The largest integer a double holds exactly.</summary>
    private const double MaxSafeInteger = 9007199254740991;

    // A skill id is domain.action, lower case: "audio.transcribe", "text.generate".
    private static readonly Regex SkillId = new(@"^[a-z][a-z0-9-]*\.[a-z][a-z0-9-]*\z", RegexOptions.CultureInvariant);

    /// <summary>No value at all (a missing field, a missing input). JSON null is a value.</summary>
    public static bool IsAbsent(JsonElement value) => value.ValueKind == JsonValueKind.Undefined;

    public static bool IsObject(JsonElement value) => value.ValueKind == JsonValueKind.Object;

    public static bool IsArray(JsonElement value) => value.ValueKind == JsonValueKind.Array;

    public static bool IsBoolean(JsonElement value) => value.ValueKind is JsonValueKind.True or JsonValueKind.False;

    /// <summary>The string's text, lone surrogates kept as JSON.parse keeps them; null for anything not a string.</summary>
    public static string AsString(JsonElement value)
        => value.ValueKind == JsonValueKind.String ? Unquote(value.GetRawText()) : null;

    /// <summary>A property's name; System.Text.Json refuses names with lone surrogates, so it is read from the raw text.</summary>
    public static string Name(JsonProperty property) => Unquote(property.ToString());

    /// <summary>Reads a JSON number's text as JavaScript does; one too large for a double is Infinity.</summary>
    public static double ParseNumber(string text) => double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

    /// <summary>A finite JSON number; 1e400 is no number the gate can compare.</summary>
    public static bool TryGetNumber(JsonElement value, out double number)
    {
        number = value.ValueKind == JsonValueKind.Number ? ParseNumber(value.GetRawText()) : double.NaN;
        return double.IsFinite(number);
    }

    /// <summary>A number from 0 to 9007199254740991, fractions allowed.</summary>
    public static bool IsNonNegative(JsonElement value) => TryGetNumber(value, out var number) && number >= 0 && number <= MaxSafeInteger;

    /// <summary>A whole number from 0 to 9007199254740991.</summary>
    public static bool IsCount(JsonElement value) => IsNonNegative(value) && ParseNumber(value.GetRawText()) % 1 == 0;

    public static bool IsSkillId(JsonElement value) => IsSkillId(AsString(value));

    public static bool IsSkillId(string value) => value != null && SkillId.IsMatch(value);

    /// <summary>A JSON pointer (RFC 6901) to the value under these keys: Pointer("budget", "a/b") is "/budget/a~1b".</summary>
    public static string Pointer(params string[] keys)
        => string.Concat(keys.Select(key => "/" + key.Replace("~", "~0").Replace("/", "~1")));

    /// <summary>Decodes the JSON string literal at the start of raw text, up to its closing quote.</summary>
    private static string Unquote(string raw)
    {
        var text = new StringBuilder();
        for (var index = 1; raw[index] != '"'; index++)
        {
            if (raw[index] != '\\') { text.Append(raw[index]); continue; }
            var escaped = raw[++index];
            switch (escaped)
            {
                case 'b': text.Append('\b'); break;
                case 'f': text.Append('\f'); break;
                case 'n': text.Append('\n'); break;
                case 'r': text.Append('\r'); break;
                case 't': text.Append('\t'); break;
                case 'u':
                    text.Append((char)int.Parse(raw.Substring(index + 1, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
                    index += 4;
                    break;
                // '"', '\\' and '/' stand for themselves.
                default: text.Append(escaped); break;
            }
        }
        return text.ToString();
    }
}
