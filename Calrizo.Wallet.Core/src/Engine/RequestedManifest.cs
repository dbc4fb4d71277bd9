using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Engine;

/// <summary>
/// What a site's manifest asks for, read once after TalneBex validated it. <see cref="Json"/> is the
/// manifest as it came, for the gate.
/// </summary>
public sealed record RequestedManifest(
    string Json,
    string Summary,
    string? Privacy,
    IReadOnlyList<RequestedSkill> Skills,
    decimal? ExpectedPerSession,
    RequestedLimits? Limits,
    string? Goal)
{
    public RequestedSkill? Skill(string skill) => Skills.FirstOrDefault(s => s.Name == skill);

    public static RequestedManifest From(JsonObject manifest)
    {
        var purpose = manifest["purpose"] as JsonObject;
        var skills = new List<RequestedSkill>();
        if (manifest["skills"] is JsonObject listed)
            foreach (var (name, node) in listed)
            {
                var skill = node as JsonObject;
                skills.Add(new RequestedSkill(name,
                    skill?["required"] is JsonValue r && r.TryGetValue<bool>(out var required) && required,
                    Text(skill?["why"]),
                    Words(skill?["languages"]),
                    RequestedModels.From(skill?["models"])));
            }

        return new RequestedManifest(
            manifest.ToJsonString(),
            Text(purpose?["summary"]) ?? "",
            Text(manifest["privacy"]),
            skills,
            Money.TryParse(Text(purpose?["expectedPerSession"]), out var expected) ? expected : null,
            RequestedLimits.From(manifest["limits"]),
            Text(purpose?["agentGoal"]));
    }

    internal static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;

    internal static IReadOnlyList<string> Words(JsonNode? node) =>
        node is JsonArray a ? a.Select(Text).OfType<string>().Distinct(StringComparer.Ordinal).ToList() : [];
}

/// <summary>One skill of a manifest: whether the site needs it, why, in which languages, and which models.</summary>
public sealed record RequestedSkill(string Name, bool Required, string? Why, IReadOnlyList<string> Languages,
    RequestedModels? Models);

/// <summary>One model a site cannot work without: any of these names.</summary>
public sealed record ModelWish(IReadOnlyList<string> AnyOf);

/// <summary>
/// The models a skill asks for: how many (Min to Max), what kind (model, agent or any), which it
/// requires or recommends by name, what they must read and write, and what happens to a model known
/// not to fit (OnMismatch: drop or show).
/// </summary>
public sealed record RequestedModels(
    string Kind,
    int Min,
    int Max,
    bool ByVendor,
    IReadOnlyList<ModelWish> Require,
    IReadOnlyList<string> Recommend,
    string? Why,
    string? WhyLong,
    IReadOnlyList<string> Abilities,
    ModelNeeds? Needs,
    string? OnMismatch)
{
    public static RequestedModels? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        var min = Math.Clamp(Number(o["min"]) ?? 1, 1, 8);
        var require = o["require"] is JsonArray wishes
            ? wishes.Select(w => w is JsonArray any ? RequestedManifest.Words(any) : RequestedManifest.Text(w) is { } one ? [one] : [])
                .Where(any => any.Count > 0).Select(any => new ModelWish(any)).ToList()
            : [];
        return new RequestedModels(
            RequestedManifest.Text(o["kind"]) is "agent" or "any" ? RequestedManifest.Text(o["kind"])! : "model",
            min,
            Math.Clamp(Number(o["max"]) ?? min, min, 8),
            o["byVendor"] is JsonValue v && v.TryGetValue<bool>(out var byVendor) && byVendor,
            require,
            RequestedManifest.Words(o["recommend"]),
            RequestedManifest.Text(o["why"]),
            RequestedManifest.Text(o["whyLong"]),
            RequestedManifest.Words(o["abilities"]),
            ModelNeeds.From(o["needs"]),
            RequestedManifest.Text(o["onMismatch"]));
    }

    private static int? Number(JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out var n) ? n : null;
}

/// <summary>The text limits a site asks for; null leaves the visitor's own.</summary>
public sealed record RequestedLimits(int? InputChars, int? AnswerTokens, int? CallSeconds, int? ParallelCalls, int? CallsPerMinute)
{
    public static RequestedLimits? From(JsonNode? node)
    {
        if (node is not JsonObject o) return null;
        int? Read(string key) => o[key] is JsonValue v && v.TryGetValue<int>(out var n) && n > 0 ? n : null;
        var limits = new RequestedLimits(Read("inputChars"), Read("answerTokens"), Read("callSeconds"), Read("parallelCalls"), Read("callsPerMinute"));
        return limits == new RequestedLimits(null, null, null, null, null) ? null : limits;
    }

    /// <summary>True when any asked limit is above the one in force.</summary>
    public bool Above(TextLimitSet current) =>
        InputChars > current.InputChars || AnswerTokens > current.AnswerTokens || CallSeconds > current.CallSeconds
        || ParallelCalls > current.ParallelCalls || CallsPerMinute > current.CallsPerMinute;
}

/// <summary>The text limits in force for one site.</summary>
public sealed record TextLimitSet(int InputChars, int AnswerTokens, int CallSeconds, int ParallelCalls, int CallsPerMinute);

public static class TextLimits
{
    /// <summary>What a site gets when neither it nor the visitor set anything.</summary>
    public static readonly TextLimitSet Defaults = new(20_000, 2_000, 60, 2, 20);

    /// <summary>The site's own limits where it has them, then the wallet's, then the defaults.</summary>
    public static TextLimitSet For(Settings.SiteRecord? site, Settings.Limits wallet) => new(
        site?.TextInputChars ?? wallet.TextInputChars ?? Defaults.InputChars,
        site?.TextAnswerTokens ?? wallet.TextAnswerTokens ?? Defaults.AnswerTokens,
        site?.TextCallSeconds ?? wallet.TextCallSeconds ?? Defaults.CallSeconds,
        site?.ParallelCalls ?? wallet.ParallelCalls ?? Defaults.ParallelCalls,
        site?.CallsPerMinute ?? wallet.CallsPerMinute ?? Defaults.CallsPerMinute);
}

/// <summary>One skill's models on the consent panel: what the site asks, the visitor's models to tick, and what is missing.</summary>
public sealed record ModelSection(
    string Skill,
    RequestedModels Spec,
    IReadOnlyList<ModelChoice> Choices,
    IReadOnlyList<string> ExampleNames,
    IReadOnlyList<ModelMiss> Misses,
    IReadOnlyList<string> MissingRequired,
    string? Shortfall);

/// <summary>One model to tick: Key is its source id, ModelId the model a site's names are matched against; Where and Cost are the words shown beside it.</summary>
public sealed record ModelChoice(
    string Key,
    string Name,
    string Where,
    string Cost,
    FitState Fit,
    IReadOnlyList<string>? Marks,
    string? Note,
    bool Ready,
    ModelRole Role,
    bool Checked,
    string? ModelId = null);
