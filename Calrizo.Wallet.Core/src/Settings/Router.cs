using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Settings;

/// <summary>A source the route will try, in order; AskFirst when it is paid and its stop asks before paying.</summary>
public sealed record RouteStep<T>(T Source, ChainStop Stop, bool AskFirst);

/// <summary>A source of the route that is left out, and why ("turned off", "does not know ru", its state).</summary>
public sealed record RouteSkip<T>(T Source, string Why);

public sealed record RoutePlan<T>(IReadOnlyList<RouteStep<T>> Steps, IReadOnlyList<RouteSkip<T>> Skipped) where T : class
{
    /// <summary>The source that answers first, or null when none can.</summary>
    public T? First => Steps.Count > 0 ? Steps[0].Source : null;
}

/// <summary>
/// The order of sources per skill and language. A route is the chain's stops in order: a stop whose
/// source is gone is passed over; one turned off (on the stop or on the source), one that does not know
/// the language asked for, or one that is not ready is skipped with the reason; the rest are the steps.
/// </summary>
public static class Router
{
    public const string TextSkill = "text.generate";
    public const string SpeechSkill = "audio.transcribe";

    /// <summary>The speech source every wallet has (OpenRouter's Scribe, with the visitor's key).</summary>
    public const string BuiltInSpeech = "openrouter-scribe";

    public static RoutePlan<ISpeechSource> Plan(SkillChain chain, IEnumerable<ISpeechSource> sources, Func<string, bool> isOn, string? language) =>
        Build(chain, sources, isOn, language, s => (s.Id, s.Paid, s.Languages, s.State, s.StateText, null));

    /// <summary>
    /// The text route. A source that has learned it gives no text is skipped, unless the route is for
    /// <paramref name="pictures"/>, which such a source may still draw.
    /// </summary>
    public static RoutePlan<ITextSource> PlanText(SkillChain chain, IEnumerable<ITextSource> sources, Func<string, bool> isOn, string? language, bool pictures = false) =>
        Build(chain, sources, isOn, language, s => (s.Id, s.Paid, s.Languages, s.State, s.StateText,
            pictures ? null : (s as ITextRefusal)?.RefusesText));

    private static RoutePlan<T> Build<T>(SkillChain chain, IEnumerable<T> sources, Func<string, bool> isOn, string? language,
        Func<T, (string Id, bool Paid, IReadOnlyList<string>? Languages, SourceState State, string? StateText, string? Refuses)> facts)
        where T : class
    {
        var primary = Vocabulary.PrimaryLanguage(language);
        var all = sources.ToList();
        var steps = new List<RouteStep<T>>();
        var skipped = new List<RouteSkip<T>>();
        foreach (var stop in chain.Stops)
        {
            var source = all.FirstOrDefault(s => facts(s).Id == stop.SourceId);
            if (source == null || steps.Any(s => ReferenceEquals(s.Source, source))) continue;
            var f = facts(source);
            var why = !stop.Enabled || !isOn(stop.SourceId) ? "turned off"
                : primary != null && f.Languages != null && !f.Languages.Any(l => Vocabulary.PrimaryLanguage(l) == primary) ? "does not know " + primary
                : f.State != SourceState.Ready ? f.StateText ?? f.State.ToString()
                : f.Refuses;
            if (why != null) skipped.Add(new RouteSkip<T>(source, why));
            else steps.Add(new RouteStep<T>(source, stop, f.Paid && stop.AskBeforePaid));
        }
        return new RoutePlan<T>(steps, skipped);
    }

    /// <summary>The route in words, for the Skills page: who answers first and who after.</summary>
    public static string Explain(RoutePlan<ISpeechSource> plan, string? language) =>
        Words(plan.Steps.Select(s => (s.Source.Name, s.AskFirst)).ToList(),
            language == null ? "No speech model answers." : "No speech model answers in " + Vocabulary.LanguageName(language) + ".");

    public static string ExplainText(RoutePlan<ITextSource> plan) =>
        Words(plan.Steps.Select(s => (s.Source.Name, s.AskFirst)).ToList(), "No text model answers.");

    private static string Words(List<(string Name, bool AskFirst)> steps, string none) =>
        steps.Count == 0 ? none
            : string.Join(", then ", steps.Select(s => s.Name + (s.AskFirst ? " (asks before paying)" : ""))) + ".";

    /// <summary>Every wallet has a text route and a speech route for any language; the speech route ends at the built-in source.</summary>
    public static bool EnsureDefaults(WalletSettings settings)
    {
        var changed = false;
        foreach (var skill in new[] { TextSkill, SpeechSkill })
        {
            if (settings.Chains.Any(c => c.Skill == skill && c.Language == null)) continue;
            var chain = new SkillChain { Skill = skill };
            if (skill == SpeechSkill) chain.Stops.Add(new ChainStop { SourceId = BuiltInSpeech });
            settings.Chains.Add(chain);
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Every added text source has a stop, at the end, in each text route that lacks one. An agent has
    /// none: a site gets it only through its own models.
    /// </summary>
    public static bool EnsureTextChainFromSettings(WalletSettings settings) =>
        EnsureStops(settings, TextSkill, s => !string.Equals(s.Kind, "agent", StringComparison.OrdinalIgnoreCase)
            && (s.Skills.Count == 0 || s.Skills.Contains(TextSkill)));

    /// <summary>Every added speech source has a stop in each speech route, before the built-in paid one.</summary>
    public static bool EnsureSpeechChainFromSettings(WalletSettings settings) =>
        EnsureStops(settings, SpeechSkill, s => s.Skills.Contains(SpeechSkill));

    private static bool EnsureStops(WalletSettings settings, string skill, Func<SourceSetting, bool> serves)
    {
        var changed = false;
        var ids = settings.Sources.Where(s => s.Kind != null && serves(s)).Select(s => s.Id).ToList();
        foreach (var chain in settings.Chains.Where(c => c.Skill == skill))
        {
            foreach (var id in ids.Where(id => chain.Stops.All(s => s.SourceId != id)))
            {
                var builtIn = chain.Stops.FindIndex(s => s.SourceId == BuiltInSpeech);
                chain.Stops.Insert(builtIn < 0 ? chain.Stops.Count : builtIn, new ChainStop { SourceId = id });
                changed = true;
            }
        }
        return changed;
    }
}
