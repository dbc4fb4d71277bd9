/*
 * Converts RFC 3339-style timestamp strings into milliseconds since 1970-01-01T00:00:00Z. Parse
 * returns null for non-strings, text that does not match the pattern, and out-of-range fields,
 * including second 60. Fractions are truncated to milliseconds, and the offset is subtracted to
 * reach UTC.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalneBex.Internal;

internal static class Timestamp
{
    private static readonly Regex Pattern = new(@"^([0-9]{4})-([0-9]{2})-([0-9]{2})[Tt]([0-9]{2}):([0-9]{2}):([0-9]{2})(?:\.([0-9]+))?(?:([Zz])|([+-])([0-9]{2}):([0-9]{2}))\z", RegexOptions.CultureInvariant);

    public static long? Parse(JsonElement value)
    {
        string? text = JsonValues.AsString(value);
        if (text is null) return null;
        Match match = Pattern.Match(text);
        // Declared before the success check but only called after it, since groups of a failed
        // match are empty.
        int Number(int group) => int.Parse(match.Groups[group].Value, CultureInfo.InvariantCulture);
        if (!match.Success) return null;
        int year = Number(1), month = Number(2), day = Number(3), hour = Number(4), minute = Number(5), second = Number(6);
        if (month < 1 || month > 12 || day < 1 || day > DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59) return null;
        // ".5" pads to "500" and ".123456" truncates to "123".
        int milliseconds = int.Parse((match.Groups[7].Success ? match.Groups[7].Value : "").PadRight(3, '0')[..3], CultureInfo.InvariantCulture);
        int offsetMinutes = 0;
        if (!match.Groups[8].Success)
        {
            int hours = Number(10), minutes = Number(11);
            if (hours > 23 || minutes > 59) return null;
            // Group 8 holds Z; otherwise "+02:00" gives +120 minutes, and subtracting it maps
            // 10:00+02:00 to 08:00 UTC.
            offsetMinutes = (hours * 60 + minutes) * (match.Groups[9].Value == "+" ? 1 : -1);
        }
        return (((DaysFromCivil(year, month, day) * 24L + hour) * 60L + minute - offsetMinutes) * 60L + second) * 1000L + milliseconds;
    }

    private static bool IsLeap(int year) => year % 4 == 0 && (year % 100 != 0 || year % 400 == 0);

    private static int DaysInMonth(int year, int month) => month switch
    {
        2 => IsLeap(year) ? 29 : 28,
        4 or 6 or 9 or 11 => 30,
        _ => 31
    };

    /// <summary>
    /// Counts days in the proleptic Gregorian calendar using March-based years; for 1970-01-01,
    /// y=1969, era=4, dayOfEra=135080, and 4*146097 + 135080 - 719468 = 0.
    /// </summary>
    private static long DaysFromCivil(int year, int month, int day)
    {
        long y = year - (month <= 2 ? 1 : 0);
        // Subtracting 399 makes the division round down for negative years.
        long era = (y >= 0 ? y : y - 399) / 400;
        long yearOfEra = y - era * 400;
        int day0 = (153 * (month + (month > 2 ? -3 : 9)) + 2) / 5 + day - 1;
        long dayOfEra = yearOfEra * 365 + yearOfEra / 4 - yearOfEra / 100 + day0;
        return era * 146097 + dayOfEra - 719468;
    }
}
