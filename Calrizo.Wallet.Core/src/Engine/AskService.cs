using Calrizo.Wallet.Settings;

namespace Calrizo.Wallet.Engine;

public sealed record NoticeModel(string Origin, string Host, bool FromLink = false);

/// <summary>
/// One translation engine the consent screen might switch on, in plain words:
/// "Google Cloud Translation, on Google's cloud", "Argos, on your machine", or
/// "Microsoft LLM, on your machine (open models)".
/// </summary>
public sealed record RouteLine(string Language, string SourceName, string Where,
    bool Paid, bool Fits, string? Detail = null);

/// <summary>
/// Routes with the same source, with their language codes collected.
/// Carries no view state - the colour to show a group's language codes in is the
/// front end's business.
/// </summary>
public sealed record RouteGroup(RouteLine Route, IReadOnlyList<string> Languages)
{
    /// <summary>Group routes by source, as we go.</summary>
    public static IReadOnlyList<RouteGroup> Of(IEnumerable<RouteLine> routes)
    {
        // A list rather than a dictionary, so groups come out in the order their first route was
        // seen.
        var groups = new List<(RouteLine Route, List<string> Languages)>();
        foreach (var route in routes)
        {
            // Every field except Language must match. The group keeps its first route, so its
            // Route.Language is only that route's language.
            var at = groups.FindIndex(g => g.Route.SourceName == route.SourceName
                && g.Route.Where == route.Where
                && g.Route.Paid == route.Paid
                && g.Route.Fits == route.Fits
                && g.Route.Detail == route.Detail);
            if (at < 0)
            {
                groups.Add((route, []));
                at = groups.Count - 1;
            }
            var language = route.Language;
            // A language that repeats within a group is listed once, in first-seen order. Null
            // languages are skipped.
            if (language != null && !groups[at].Languages.Contains(language))
                groups[at].Languages.Add(language);
        }
        return groups.Select(g => new RouteGroup(g.Route, g.Languages)).ToList();
    }
}

/// <summary>
/// One row in the consent table.
/// </summary>
public sealed record ConsentRow(
    string Skill,
    string SkillName,
    bool Required,
    bool AlreadyAllowed,
    bool CanServe,
    IReadOnlyList<RouteLine> Routes,
    IReadOnlyList<string> Languages,
    string Why,
    ModelSection? Models = null);

public sealed record LimitsAsk(RequestedLimits Wanted, TextLimitSet Current);
