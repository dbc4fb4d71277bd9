using System.Globalization;
using System.Text.RegularExpressions;

namespace Calrizo.Wallet;

/// <summary>
/// Monetary amounts. On the wire an amount is written as <c>amount USD</c>: digits,
/// a single space and the three-letter code, with no symbol. The '$' form is only for
/// display.
/// </summary>
public static partial class Money
{
    /// <summary>
    /// This is both the only code TryParse accepts and the suffix that ToSpec and ToReceipt write,
    /// so changing it changes both directions of the wire form.
    /// </summary>
    public const string Currency = "USD";

    // Digits, then an optional decimal point and up to six places, then the code — a
    // single ASCII space between them is the entire grammar. No sign, no thousands
    // separators, no scientific notation.
    [GeneratedRegex(@"^(0|[1-9][0-9]{0,11})(\.[0-9]{1,6})? ([A-Z]{3})$")]
    private static partial Regex Pattern();

    /// <summary>Parses the wire form. "FREE", "10.5 USDC" and the same value with a stray '$' are all
    /// refused. "0.5 USD" and "0 USD" are accepted.</summary>
    public static bool TryParse(string? text, out decimal amount)
    {
        // Every refusal below leaves amount at zero. Parse never exposes that zero, since it
        // returns the fallback instead.
        amount = 0;
        if (text is null) return false;
        var match = Pattern().Match(text);

        // The pattern accepts any three-letter code; only USD is taken.
        if (!match.Success || match.Groups[3].Value != Currency) return false;
        // Group 2 carries its own point, so "10.5 USD" yields "10.5". At most twelve integer
        // digits and six places always fit a decimal, and the invariant culture keeps '.' as the
        // point under any locale.
        return decimal.TryParse(match.Groups[1].Value + match.Groups[2].Value,
            NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out amount);
    }

    /// <summary>The amount if it can parse, else <paramref name="fallback"/>.</summary>
    public static decimal Parse(string? text, decimal fallback)
        => TryParse(text, out var amount) ? amount : fallback;

    /// <summary>The wire spelling; six places is the finest unit. Negative amounts become zero and
    /// anything finer is rounded up.</summary>
    public static string ToSpec(decimal amount)
        => (Math.Ceiling(Math.Max(0, amount) * 1_000_000m) / 1_000_000m)
            .ToString("0.######", CultureInfo.InvariantCulture) + " " + Currency;

    /// <summary>At least three displayed decimals, rounded up as above.</summary>
    public static string ToReceipt(decimal amount)
        => (Math.Ceiling(Math.Max(0, amount) * 1_000_000m) / 1_000_000m)
            .ToString("0.000###", CultureInfo.InvariantCulture) + " " + Currency;

    /// <summary>The spending-limit presets, from $0.01 up to $5.00.</summary>
    public static readonly decimal[] Steps =
    {
        0.01m, 0.02m, 0.05m, 0.10m, 0.20m, 0.50m, 1.00m, 2.00m, 5.00m
    };

    /// <summary>$12.40 reads as $12.40; $0.004 keeps its three decimals — amounts
    /// under a cent must not round away to nothing.</summary>
    public static string Show(decimal amount)
    {
        // Clamping before the zero test makes negative amounts read as "$0" too.
        amount = Math.Max(0, amount);
        // Zero is written bare, not as "$0.00".
        if (amount == 0) return "$0";
        return "$" + (amount >= 0.01m
            ? amount.ToString("0.00##", CultureInfo.InvariantCulture)
            : amount.ToString("0.######", CultureInfo.InvariantCulture));
    }

    /// <summary>The next preset above <paramref name="value"/>, for the setup stepper; from
    /// $0 it finds its way up into the presets, and it stops at the highest preset.</summary>
    public static decimal StepUp(decimal value)
        => Steps.FirstOrDefault(s => s > value, Steps[^1]);

    /// <summary>The next preset below <paramref name="value"/>, bottoming out at the lowest preset.</summary>
    public static decimal StepDown(decimal value)
        => Steps.LastOrDefault(s => s < value, Steps[0]);
}
