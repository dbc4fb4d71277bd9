/*
 * Represents amounts written as "<number> <CUR>" in JSON strings, such as "12.5 USD", as whole
 * micros plus a three-letter uppercase currency. Parse returns null for non-strings and
 * non-matching text, Add sums amounts with overflow checking, and ToString prints the shortest
 * decimal form.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalneBex.Internal;

internal sealed class Money
{
    // A 12-digit whole part keeps micros well inside a signed 64-bit integer.
    private static readonly Regex Pattern = new(@"^(0|[1-9][0-9]{0,11})(?:\.([0-9]{1,6}))? ([A-Z]{3})\z", RegexOptions.CultureInvariant);
    private const long MicrosPerUnit = 1_000_000;

    private Money(long micros, string currency)
    {
        Micros = micros;
        Currency = currency;
    }

    public long Micros { get; }
    public string Currency { get; }

    public static Money? Parse(JsonElement value)
    {
        string? text = JsonValues.AsString(value);
        if (text is null) return null;
        Match match = Pattern.Match(text);
        if (!match.Success) return null;
        long whole = long.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
        // Pads the fraction to six digits, so "12.5 USD" gives 12 * 1_000_000 + 500000 =
        // 12_500_000 micros.
        long fraction = long.Parse((match.Groups[2].Success ? match.Groups[2].Value : "").PadRight(6, '0'), CultureInfo.InvariantCulture);
        return new Money((whole * MicrosPerUnit) + fraction, match.Groups[3].Value);
    }

    public static Money Zero(string currency) => new(0, currency);

    /// <summary>
    /// The result carries this instance's currency, and checked makes an overflowing sum throw
    /// OverflowException.
    /// </summary>
    public Money Add(Money other) => new(checked(Micros + other.Micros), Currency);

    public override string ToString()
    {
        string whole = (Micros / MicrosPerUnit).ToString(CultureInfo.InvariantCulture);
        // 12_500_000 prints as "12" plus "500000" trimmed to "5", giving "12.5 USD"; whole amounts
        // print with no point.
        string fraction = (Micros % MicrosPerUnit).ToString("D6", CultureInfo.InvariantCulture).TrimEnd('0');
        return (fraction.Length == 0 ? whole : whole + "." + fraction) + " " + Currency;
    }
}
