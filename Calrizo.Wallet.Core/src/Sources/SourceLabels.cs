namespace Calrizo.Wallet.Sources;

/// <summary>Labels that came from outside (a setting, an agent, a model list) made safe to show.</summary>
public static class SourceLabels
{
    /// <summary>The longest label shown; a longer one is cut and ends in an ellipsis.</summary>
    public const int MaxLength = 60;

    /// <summary>
    /// One line: control characters become spaces, invisible formatting characters (direction
    /// overrides, zero-width marks) are dropped, runs of white space become one space. Null when
    /// nothing is left.
    /// </summary>
    public static string? Clean(string? label)
    {
        if (label is null) return null;
        var visible = new string(label
            .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            .Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        var line = string.Join(' ', visible.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (line.Length == 0) return null;
        return line.Length <= MaxLength ? line : line[..(MaxLength - 1)].TrimEnd() + "…";
    }
}
