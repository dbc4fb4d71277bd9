using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace TalneBex.Internal;

internal static class JsText
{
    private const string Hex = "0123456789abcdef";
    public static string Quote(JsonElement value)
    {
        StringBuilder text = new();
        // Deep nesting makes EnsureSufficientExecutionStack throw inside AppendValue; catching it
        // here discards everything already appended.
        try { AppendValue(text, value); }
        catch (InsufficientExecutionStackException) { return "[nested too deeply]"; }
        return text.ToString();
    }

    public static string Quote(string value)
    {
        StringBuilder text = new(value.Length + 2);
        AppendString(text, value);
        return text.ToString();
    }

    public static void AppendString(StringBuilder text, string value)
    {
        text.Append('"');
        for (int index = 0; index < value.Length; index++)
        {
            char unit = value[index];
            switch (unit)
            {
                case '"': text.Append("\\\""); continue;
                case '\\': text.Append("\\\\"); continue;
                case '\b': text.Append("\\b"); continue;
                case '\f': text.Append("\\f"); continue;
                case '\n': text.Append("\\n"); continue;
                case '\r': text.Append("\\r"); continue;
                case '\t': text.Append("\\t"); continue;
            }
            bool lone = (char.IsHighSurrogate(unit) && (index + 1 >= value.Length || !char.IsLowSurrogate(value[index + 1]))) || (char.IsLowSurrogate(unit) && (index <= 0 || !char.IsHighSurrogate(value[index - 1])));
            if (unit < 0x20 || lone) text.Append("\\u").Append(Hex[unit >> 12 & 15]).Append(Hex[unit >> 8 & 15]).Append(Hex[unit >> 4 & 15]).Append(Hex[unit & 15]);
            else text.Append(unit);
        }
        text.Append('"');
    }

    public static string FormatNumber(double value)
    {
        // These named spellings are only reached through direct calls, because AppendValue writes
        // null for non-finite numbers.
        if (double.IsNaN(value) || double.IsInfinity(value)) return double.IsPositiveInfinity(value) ? "Infinity" : double.IsNegativeInfinity(value) ? "-Infinity" : "NaN";
        // Negative zero also compares equal to 0, so it prints as "0" without a sign.
        if (value == 0) return "0";
        string sign = value < 0 ? "-" : "", digits;
        int n;
        ShortestDigits(Math.Abs(value), out digits, out n);
        int k = digits.Length;
        string body;
        // The value equals 0.digits times 10^n; for example, 1500 gives digits "15" and n=4, so
        // k=2 ≤ 4 and zeros are padded to make "1500".
        if (k <= n && n <= 21) body = digits + new string('0', n - k);
        else if (0 < n && n <= 21) body = digits[..n] + "." + digits[n..];
        else if (-6 < n && n <= 0) body = "0." + new string('0', -n) + digits;
        else
        {
            // Reached when n > 21 or n ≤ -6; for example, 1e21 (digits "1", n=22) prints "1e+21"
            // and 1.5e-7 (digits "15", n=-6) prints "1.5e-7".
            int exp = n - 1;
            string mantissa = k == 1 ? digits : digits[..1] + "." + digits[1..];
            body = mantissa + "e" + (exp < 0 ? "-" : "+") + Math.Abs(exp).ToString(CultureInfo.InvariantCulture);
        }
        return sign + body;
    }

    private static void ShortestDigits(double value, out string digits, out int n)
    {
        // ECMAScript requires the shortest digit expansion; .NET's "R" is its round-trip oracle.
        string round = value.ToString("R", CultureInfo.InvariantCulture);
        int marker = round.IndexOfAny(new[] { 'E', 'e' });
        string mantissa = marker < 0 ? round : round[..marker];
        // The exponent suffix, such as "-07" in "1.5E-07", is read with its sign; when there is no
        // marker the exponent is 0.
        int exponent = marker < 0 ? 0 : int.Parse(round[(marker + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        int point = mantissa.IndexOf('.');
        string whole = point < 0 ? mantissa : mantissa[..point];
        string digitsText = whole + (point < 0 ? "" : mantissa[(point + 1)..]);
        int decimalPosition = whole.Length;
        int start = 0;
        while (start < digitsText.Length - 1 && digitsText[start] == '0') start++;
        digitsText = digitsText[start..].TrimEnd('0');
        digits = digitsText.Length == 0 ? "0" : digitsText;
        // Traced examples: "0.00125" gives 1 - 3 + 0 = -2, and "1.5E-07" gives 1 - 0 - 7 = -6.
        n = decimalPosition - start + exponent;
    }

    private static void AppendValue(StringBuilder text, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                // The stack check runs before descending into each container, so a deep object or
                // array throws here rather than overflowing the stack.
                RuntimeHelpers.EnsureSufficientExecutionStack();
                JsonObjectView view = new(value);
                text.Append('{');
                bool first = true;
                foreach (string key in JavaScriptKeyOrder(view.Keys))
                {
                    if (!first) text.Append(',');
                    first = false;
                    AppendString(text, key);
                    text.Append(':');
                    AppendValue(text, view.Raw(key));
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                RuntimeHelpers.EnsureSufficientExecutionStack();
                text.Append('[');
                int kept = 0;
                foreach (JsonElement element in value.EnumerateArray())
                {
                    if (kept++ > 0) text.Append(',');
                    AppendValue(text, element);
                }
                text.Append(']');
                break;
            case JsonValueKind.String: AppendString(text, JsonValues.AsString(value)!); break;
            case JsonValueKind.Number:
                // Number tokens are reparsed from their raw text, and a result that overflows to
                // infinity is written as null.
                double number = JsonValues.ParseNumber(value.GetRawText());
                text.Append(double.IsInfinity(number) || double.IsNaN(number) ? "null" : FormatNumber(number));
                break;
            case JsonValueKind.True: text.Append("true"); break;
            case JsonValueKind.False: text.Append("false"); break;
            case JsonValueKind.Null: text.Append("null"); break;
            // Covers JsonValueKind.Undefined, the one kind not handled above.
            default: text.Append("undefined"); break;
        }
    }

    /// <summary>
    /// Yields integer-like keys in ascending numeric order and then the remaining keys in their
    /// given order, so ["b","10","2","a"] becomes "2","10","b","a".
    /// </summary>
    private static IEnumerable<string> JavaScriptKeyOrder(IReadOnlyList<string> keys)
    {
        List<KeyValuePair<uint, string>> indices = new();
        List<string> others = new();
        foreach (string key in keys)
            if (IsArrayIndex(key, out uint index)) indices.Add(new(index, key));
            else others.Add(key);
        indices.Sort((a, b) => a.Key.CompareTo(b.Key));
        foreach (KeyValuePair<uint, string> pair in indices) yield return pair.Value;
        foreach (string key in others) yield return key;
    }

    private static bool IsArrayIndex(string key, out uint index)
    {
        index = 0;
        // Rejects empty keys, keys longer than 10 digits, and leading zeros, so "007" is not an
        // index but "0" is.
        if (key.Length == 0 || key.Length > 10 || (key.Length > 1 && key[0] == '0')) return false;
        ulong value = 0;
        foreach (char unit in key)
        {
            if (unit < '0' || unit > '9') return false;
            value = value * 10 + (uint)(unit - '0');
        }
        // Ten digits always fit in a ulong; 4294967295 itself is excluded, so the largest accepted
        // key is "4294967294".
        if (value >= uint.MaxValue) return false;
        index = (uint)value;
        return true;
    }
}
