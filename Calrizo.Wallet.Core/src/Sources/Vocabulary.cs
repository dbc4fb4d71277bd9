namespace Calrizo.Wallet.Sources;

/// <summary>The words the wallet shows for skills and languages.</summary>
public static class Vocabulary
{
    private static readonly Dictionary<string, string> Languages = new(StringComparer.Ordinal)
    {
        ["en"] = "English", ["ru"] = "Russian", ["sk"] = "Slovak", ["uk"] = "Ukrainian", ["cs"] = "Czech",
        ["pl"] = "Polish", ["de"] = "German", ["fr"] = "French", ["es"] = "Spanish", ["it"] = "Italian",
        ["pt"] = "Portuguese", ["nl"] = "Dutch", ["hu"] = "Hungarian", ["be"] = "Belarusian", ["zh"] = "Chinese",
        ["ja"] = "Japanese", ["ko"] = "Korean", ["tr"] = "Turkish", ["ar"] = "Arabic", ["he"] = "Hebrew",
    };

    /// <summary>A skill in plain words; an unknown skill reads as itself.</summary>
    public static string SkillName(string skill) => skill switch
    {
        "text.generate" => "Text",
        "audio.transcribe" => "Speech to text",
        "image.generate" => "Pictures",
        _ => skill,
    };

    /// <summary>A language's English name by its code (<c>de</c>, <c>pt-BR</c>); an unknown code reads
    /// as itself.</summary>
    public static string LanguageName(string code) =>
        PrimaryLanguage(code) is { } primary && Languages.TryGetValue(primary, out var name) ? name : code;

    /// <summary>
    /// The language without its region, lower case: <c>en-US</c> and <c>EN_gb</c> are <c>en</c>.
    /// Null when the text is not a language code (two or three letters).
    /// </summary>
    public static string? PrimaryLanguage(string? code)
    {
        var primary = (code ?? "").Trim().Split('-', '_')[0].ToLowerInvariant();
        return primary.Length is 2 or 3 && primary.All(char.IsAsciiLetterLower) ? primary : null;
    }
}
