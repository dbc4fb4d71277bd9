using Calrizo.Wallet.Settings;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Engine;

// What a model is <i>known</i> to do: which formats it reads and writes, how much context it
// can keep. Only a source whose models come from a catalog (openrouter, api) takes them from
// the catalog listing. <see cref="ModelFit" /> draws the line between what is
// <i>known not to fit</i>, which drops the provider, and what is <i>not known</i>.
public sealed record ModelFacts(
    IReadOnlyList<string>? Input = null,
    IReadOnlyList<string>? Output = null,
    int? ContextThousands = null,
    string? Runs = null,
    bool Agent = false,
    bool OpenRouter = false)
{
    /// <summary>
    /// Knows nothing, so every asked need comes out not known unless the skill assumes text.
    /// </summary>
    public static readonly ModelFacts Unknown =
        new();

    public static ModelFacts Of(SourceSetting setting, CatalogModel? listed, string? runs)
    {
        if (string.Equals(setting.Kind, "agent", StringComparison.OrdinalIgnoreCase))
            return new ModelFacts(["text"], ["text"], null, runs, Agent: true);

        var known = setting.Kind is "openrouter" or "api" ? listed : null;
        return new ModelFacts(
            setting.Inputs ?? known?.InputModalities,
            setting.Outputs ?? known?.OutputModalities,
            known?.ContextLength is > 0 and var context ? context / 1000 : null,
            runs,
            OpenRouter: string.Equals(setting.Kind, "openrouter", StringComparison.OrdinalIgnoreCase));
    }
}

// Where you stand. <i>Known not to fit</i> drops the provider: a model that never reads
// images will never be handed one. <i>Not known</i> offers it.
public sealed record FitVerdict(
    FitState State,
    IReadOnlyList<string> Reasons,
    IReadOnlyList<string> UnknownProperties,
    IReadOnlyDictionary<string, bool> Can)
{
    public bool Fits =>
        State == FitState.Fits;

    // Shown at all: offered, checkable (unknown), or knowably unsuited and asked to stay
    // (mismatch).
    public bool Offered(bool dropOnMismatch) =>
        State is FitState.Fits or FitState.Unknown ||
        State == FitState.Mismatch && !dropOnMismatch;
}

public static class ModelFit
{
    /// <summary>
    /// Without a stated policy, agents stay shown and everything else drops. Only the exact word
    /// "drop" drops.
    /// </summary>
    public static bool DropsOnMismatch(RequestedModels? spec, ModelFacts facts) =>
        (spec?.OnMismatch ?? (facts.Agent ? "show" : "drop")) == "drop";

    public static FitVerdict Evaluate(ModelFacts facts, string modelId, string? skill, RequestedModels? spec)
    {
        // A rule, not a model: this model does not do the task. Judged first, and dropped
        // under every policy.
        if (SkillRule(facts, skill) is { } rule)
            return new FitVerdict(FitState.Excluded, [rule], [], new Dictionary<string, bool>());

        var wrong = new List<string>();
        var unknown = new List<string>();
        var can = new Dictionary<string, bool>(StringComparer.Ordinal);

        if (spec?.Needs is { } needs)
        {
            string[] assumedFormats = skill is "text.generate" or "image.generate" ? ["text"] : [];

            foreach (var (key, asked, has, assumed) in new[]
            {
                ("input", needs.Input, facts.Input, assumedFormats),
                ("output", needs.Output, facts.Output, assumedFormats)
            })
            {
                if (asked is null) continue;
                // For "text.generate" and "image.generate" a model with no listed formats is taken
                // to handle text, so asking only for text counts as met. Asking input ["text",
                // "image"] of such a model leaves ["image"] missing and marks input as not known.
                var missing = asked.Where(word => !(has ?? assumed).Contains(word)).ToList();
                // Missing words are blamed on the model only when its formats are actually listed.
                if (has is null && missing.Count > 0)
                {
                    // knowably-not still drops; only genuinely unknown offers the bucket.
                    unknown.Add(key);
                    continue;
                }
                // Keys judged not known get no entry here.
                can[key] = missing.Count == 0;
                wrong.AddRange(missing.Select(word => Lacks(key, word)));
            }
        }

        if (spec is not null)
        {
            var mismatch = KindMismatch(facts, modelId, spec);
            if (mismatch is not null) wrong.Add(mismatch);
        }

        return new FitVerdict(
            wrong.Count > 0 ? FitState.Mismatch : unknown.Count > 0 ? FitState.Unknown : FitState.Fits,
            wrong, unknown, can);
    }

    private static string Lacks(string key, string modality) => key switch
    {
        "input" when modality is "audio" => "cannot hear audio",
        "input" => $"cannot read {Plain(modality)}",
        "output" when modality is "text" => "does not write text",
        "output" when modality is "image" => "does not draw pictures",
        _ => $"does not make {Plain(modality)}"
    };

    // OpenRouter's catalog states what a model writes, so a model known not to write text is
    // lifted out here.
    private static string? SkillRule(ModelFacts facts, string? skill)
    {
        switch (skill)
        {
            // Unlisted output passes here; only a list without "text" excludes.
            case "text.generate" when facts.Output?.Contains("text") == false:
                return "does not write text";
            // Unlike other needs, an unlisted output is not given the benefit of the doubt for
            // drawing: the model is excluded outright.
            case "image.generate" when facts.Output is null || !facts.Output.Contains("image"):
                return facts.Output is null ? "is not known to draw pictures" : "does not draw pictures";
            // Reached only once the model is known to draw, so the drawing reason always comes
            // first.
            case "image.generate" when !facts.OpenRouter:
                return "can draw only behind an OpenRouter key";
            default:
                return null;
        }
    }

    // A site asking for an agent wants a CLI or editor; one asking for a model wants the
    // other. A site that named a model accepts the agent's models all the same — that is how
    // the agent earns its place.
    private static string? KindMismatch(ModelFacts facts, string? modelId, RequestedModels spec)
    {
        if (spec.Kind == "any") return null;
        // Any kind other than "agent" or "any" is read as asking for a model.
        if (facts.Agent == (spec.Kind == "agent")) return null;
        // An agent asked for as a model still fits when the site required or recommended its model
        // by name.
        if (facts.Agent) return NamedBySite(spec, modelId) ? null : "your agent; the site asks for models";
        return "a model; the site asks for your agent";
    }

    private static bool NamedBySite(RequestedModels spec, string? modelId) =>
        spec.Require.Any(wish => wish.AnyOf.Any(name => ModelNames.Matches(name, modelId)))
        || spec.Recommend.Any(name => ModelNames.Matches(name, modelId));

    /// <summary>What the site said of a model: required, recommended, or neither.</summary>
    public static ModelRole Role(RequestedModels spec, string? modelId) =>
        spec.Require.Any(wish => wish.AnyOf.Any(name => ModelNames.Matches(name, modelId))) ? ModelRole.Required
        : spec.Recommend.Any(name => ModelNames.Matches(name, modelId)) ? ModelRole.Recommended : ModelRole.Optional;

    // The lock's "wants" line: what a protected action calls for, in plain words.
    public static IReadOnlyList<string> NeedsWords(RequestedModels spec)
    {
        var words = new List<string>();
        if (spec.Needs is { } needs)
        {
            foreach (var word in needs.Input ?? [])
                if (word != "text") words.Add(word == "audio" ? "hears audio" : $"reads {Plain(word)}");
            foreach (var word in needs.Output ?? [])
                if (word != "text") words.Add(word == "image" ? "draws pictures" : $"makes {Plain(word)}");
        }
        if (spec.Kind == "agent") words.Add("your own agent");
        else if (spec.Kind == "any") words.Add("a model or your agent");
        return words;
    }

    // "(not known: what it reads, what it makes)"
    public static IReadOnlyList<string>? Marks(FitVerdict fit) => fit.State switch
    {
        FitState.Unknown => [$"not known: {string.Join(", ", fit.UnknownProperties.Select(Property))}"],
        FitState.Mismatch => fit.Reasons,
        _ => null
    };

    private static string Property(string key) => key switch
    {
        "input" => "what it reads",
        "output" => "what it makes",
        _ => key
    };

    public static string Plain(string modality) => modality switch
    {
        "image" => "pictures",
        "audio" => "audio",
        _ => modality
    };

    /// <summary>
    /// Anything else, null included, is read as running behind an API key.
    /// </summary>
    public static string Place(string? runs) => runs switch
    {
        "local" => "this PC",
        "home-server" => "your home server",
        _ => "an API key"
    };
}
