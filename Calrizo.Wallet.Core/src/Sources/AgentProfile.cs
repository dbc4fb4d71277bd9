namespace Calrizo.Wallet.Sources;

/// <summary>The agent's own abilities, read from the tools it brings: each known tool grants
/// one ability; a requested ability is either held, lacking, or unknown (and then ignored).</summary>
public static class AgentProfile
{
    /// <summary>
    /// ImageRead is known to Knows, but no tool in Tools grants it, so it is always judged lacking.
    /// </summary>
    public const string WebSearch = "web.search";
    public const string WebRead = "web.read";
    public const string ImageRead = "image.read";

    /// <summary>The ability a tool grants, or null when the tool grants none.</summary>
    static string? AbilityOf(string tool)
    {
        string? ability;
        switch (tool)
        {
            case "WebSearch":
                ability = WebSearch;
                break;
            case "WebFetch":
                ability = WebRead;
                break;
            // Tools that grant nothing map to null. Abilities drops these through OfType.
            default:
                ability = null;
                break;
        }
        return ability;
    }

    /// <summary>Whether the ability is one this profile can judge.</summary>
    public static bool Knows(string ability)
        => ability == WebSearch || ability == WebRead || ability == ImageRead;

    /// <summary>For each known requested ability, whether the agent holds it; unknown ones are left out.</summary>
    public static IReadOnlyDictionary<string, bool> Verdicts(IReadOnlyList<string> asked)
    {
        // Matching is case-sensitive, so "Web.Search" counts as unknown. An ability asked twice
        // yields one entry.
        Dictionary<string, bool> verdicts = new(StringComparer.Ordinal);
        foreach (string ability in asked)
        {
            // Unknown abilities get no entry at all, rather than false.
            if (Knows(ability))
            {
                verdicts[ability] = Abilities.Contains(ability);
            }
        }
        return verdicts;
    }

    /// <summary>The known requested abilities the agent does not hold, in request order.</summary>
    public static IReadOnlyList<string> Lacks(IReadOnlyList<string> asked)
        => asked.Where(ability => Knows(ability) && !Abilities.Contains(ability)).ToList();

    /// <summary>An ability in plain words; an unknown ability reads as itself.</summary>
    public static string Words(string ability)
    {
        string words;
        switch (ability)
        {
            case WebSearch:
                words = "search the web";
                break;
            case WebRead:
                words = "read web pages";
                break;
            case ImageRead:
                words = "look at pictures";
                break;
            default:
                // An unknown ability passes through unchanged, so callers can still show it.
                words = ability;
                break;
        }
        return words;
    }

    /// <summary>The tools the agent brings.</summary>
    public static readonly IReadOnlyList<string> Tools = ["WebSearch", "WebFetch"];

    /// <summary>The abilities those tools grant.</summary>
    public static readonly IReadOnlyList<string> Abilities = Tools.Select(AbilityOf).OfType<string>().ToList();
}
