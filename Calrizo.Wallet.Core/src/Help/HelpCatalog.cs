using System.Reflection;

namespace Calrizo.Wallet.Help;

/// <summary>
/// The help articles, Markdown shipped inside this assembly (Articles/TOPIC.md). The first line of
/// each is "# Title". The same articles serve the Help window, the Help page and the agent's help
/// tool.
/// </summary>
public static class HelpCatalog
{
    /// <summary>In the order the Help window lists them; "overview" is the one it opens on.</summary>
    public static IReadOnlyList<string> Topics { get; } =
        ["overview", "sites", "models", "skills", "limits", "activity", "agents", "guard", "mcp", "everywhere"];

    private static readonly Dictionary<string, string> Articles = new(StringComparer.Ordinal);

    /// <summary>The article; an unknown topic throws KeyNotFoundException with the topics in its message.</summary>
    public static string Get(string topic)
    {
        if (!Topics.Contains(topic, StringComparer.Ordinal))
            throw new KeyNotFoundException($"There is no help topic '{topic}'. The topics are: {string.Join(", ", Topics)}.");

        lock (Articles)
        {
            if (Articles.TryGetValue(topic, out var article)) return article;
            using var stream = typeof(HelpCatalog).Assembly.GetManifestResourceStream("Calrizo.Wallet.Help." + topic + ".md")
                ?? throw new KeyNotFoundException($"The help article '{topic}' is missing from this build.");
            using var reader = new StreamReader(stream);
            return Articles[topic] = reader.ReadToEnd();
        }
    }

    /// <summary>The article's "# " line, else the topic itself.</summary>
    public static string Title(string topic)
    {
        var first = Get(topic).Split('\n', 2)[0].Trim();
        return first.StartsWith("# ", StringComparison.Ordinal) ? first[2..].Trim() : topic;
    }

    /// <summary>What the help tool answers without a topic: the overview, then every topic with its title.</summary>
    public static string OverviewForAgent() =>
        Get("overview").TrimEnd()
        + "\n\n## Help topics\nCall help again with one of these topics for its article.\n"
        + string.Join("\n", Topics.Select(topic => $"- {topic}: {Title(topic)}"))
        + "\n";
}
