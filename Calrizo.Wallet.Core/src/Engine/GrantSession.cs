using System.Globalization;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Engine;

/// <summary>
/// One grant in use: what a site was given (skills, models, budget, limits) and what it has spent.
/// Spent and CallTimes change under <see cref="Gate"/> only.
/// </summary>
public sealed class GrantSession
{
    public required string Id { get; init; }
    public required string Origin { get; init; }
    public required RequestedManifest Manifest { get; init; }
    public required IReadOnlySet<string> Skills { get; init; }
    public required IReadOnlyDictionary<string, IReadOnlyList<GrantedModel>> Models { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>The budget of the session; raising it during a call changes it.</summary>
    public decimal Budget { get; set; }
    public decimal Spent { get; set; }

    /// <summary>The text limits in force; null means the defaults. Changing the site's limits replaces them.</summary>
    public TextLimitSet? Limits { get; set; }
    public bool LocalOnly { get; init; }

    public List<DateTimeOffset> CallTimes { get; } = [];
    public SemaphoreSlim Gate { get; } = new(1, 1);

    /// <summary>Calls of this session running now, for the parallel-calls limit.</summary>
    public int Running;

    /// <summary>The limit kinds the visitor was told about in this session, so each is told once.</summary>
    public HashSet<string> Told { get; } = [];

    /// <summary>RFC 3339 in UTC with milliseconds, the form TalneBex reads.</summary>
    public static string Time(DateTimeOffset at) =>
        at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>The grant as TalneBex reads it.</summary>
    public string GrantJson()
    {
        var limits = Limits ?? TextLimits.Defaults;
        var grant = new JsonObject
        {
            ["calrizo"] = "1",
            ["skills"] = new JsonArray(Skills.Order(StringComparer.Ordinal).Select(s => (JsonNode?)s).ToArray()),
            ["budget"] = new JsonObject { ["perSession"] = Money.ToSpec(Budget) },
            ["expiresAt"] = Time(ExpiresAt),
            ["limits"] = new JsonObject
            {
                ["maxTextChars"] = limits.InputChars,
                ["maxCallsPerMinute"] = limits.CallsPerMinute,
            },
        };
        if (LocalOnly) grant["localOnly"] = true;
        return grant.ToJsonString();
    }

    /// <summary>The running state as TalneBex reads it: the spend and the calls of the last minute.</summary>
    public string StateJson(DateTimeOffset now) => new JsonObject
    {
        ["spent"] = Money.ToSpec(Spent),
        ["callTimes"] = new JsonArray(CallTimes.Where(t => now - t < TimeSpan.FromMinutes(1))
            .Select(t => (JsonNode?)Time(t)).ToArray()),
    }.ToJsonString();

    /// <summary>What the site is told it was granted.</summary>
    public JsonObject ToResult()
    {
        var models = new JsonObject();
        foreach (var (skill, granted) in Models)
            models[skill] = new JsonArray(granted.Select(g => (JsonNode?)g.Ref).ToArray());
        var limits = Limits ?? TextLimits.Defaults;
        return new JsonObject
        {
            ["ok"] = true,
            ["session"] = Id,
            ["skills"] = new JsonArray(Skills.Order(StringComparer.Ordinal).Select(s => (JsonNode?)s).ToArray()),
            ["budget"] = Money.ToSpec(Budget),
            ["expiresAt"] = Time(ExpiresAt),
            ["models"] = models,
            ["limits"] = new JsonObject
            {
                ["inputChars"] = limits.InputChars,
                ["answerTokens"] = limits.AnswerTokens,
                ["callSeconds"] = limits.CallSeconds,
                ["parallelCalls"] = limits.ParallelCalls,
                ["callsPerMinute"] = limits.CallsPerMinute,
            },
        };
    }
}
