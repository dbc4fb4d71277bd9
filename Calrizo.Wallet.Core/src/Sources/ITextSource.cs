namespace Calrizo.Wallet.Sources;

/// <summary>One message of a chat: who says it (system, user, assistant) and what.</summary>
public sealed record ChatMessage(string Role, string Content);

/// <summary>
/// One text call. <see cref="Choices"/>, when given, is the closed list the answer must be one of.
/// <see cref="Lacks"/> names the abilities a site hoped for that the source does not have.
/// </summary>
public sealed record TextRequest(
    IReadOnlyList<ChatMessage> Messages,
    int MaxTokens,
    double Temperature = 0.7,
    string? Language = null,
    IReadOnlyList<string>? Choices = null)
{
    /// <summary>Whether the model may think before it answers.</summary>
    public bool Thinking { get; init; }

    /// <summary>The most tokens thinking may take; 0 means no limit is sent.</summary>
    public int ThinkingBudget { get; init; }

    /// <summary>The abilities asked for that the source does not hold.</summary>
    public IReadOnlyList<string>? Lacks { get; init; }
}

/// <summary>
/// One place that can write text, paid or free.
/// </summary>
public interface ITextSource
{
    /// <summary>The id the settings and the chains know it by.</summary>
    string Id { get; }

    /// <summary>The display name of the source.</summary>
    string Name { get; }

    /// <summary>Human wording for where the source runs.</summary>
    string Runs { get; }

    /// <summary>The provider family this source belongs to.</summary>
    string ProviderKind { get; }

    /// <summary>The languages the source writes, or null when it does not say.</summary>
    IReadOnlyList<string>? Languages { get; }

    /// <summary>True when using the source costs money.</summary>
    bool Paid { get; }

    /// <summary>Whether it can serve the next call.</summary>
    SourceState State { get; }

    /// <summary>Why the state is what it is, one line.</summary>
    string StateText { get; }

    /// <summary>Rough cost of this request, before it is sent.</summary>
    decimal EstimateCost(TextRequest request);

    /// <summary>Answer the request; a failure throws, a <see cref="TextSourceException"/> with what it cost.</summary>
    Task<TextAnswer> GenerateAsync(TextRequest request, CancellationToken ct);
}

/// <summary>A text source that can hand the answer on as it is written.</summary>
public interface IStreamingTextSource : ITextSource
{
    /// <summary>The same call as <see cref="ITextSource.GenerateAsync"/>; each piece of text goes to
    /// <paramref name="onText"/> as it arrives.</summary>
    Task<TextAnswer> GenerateStreamAsync(TextRequest request, Action<string> onText, CancellationToken ct);
}

/// <summary>The owner's own agent program used as a text source.</summary>
public interface IAgentTextSource : ITextSource
{
    /// <summary>The name of the agent program it runs.</summary>
    string Program { get; }
}

/// <summary>A source that has learned it will not write text, for example a model that only draws.</summary>
public interface ITextRefusal
{
    /// <summary>Why it is not asked for text, or null while nothing is known against it.</summary>
    string? RefusesText { get; }

    /// <summary>Records that the source is not to be asked for text again, and why.</summary>
    void RefuseText(string why);
}

/// <summary>A text source whose model can be put in memory before the first call.</summary>
public interface ITextSourceWarmable
{
    /// <summary>Loads the model; throws when it could not be warmed.</summary>
    Task WarmAsync(string? language, CancellationToken ct);
}

/// <summary>A speech source whose model can be put in memory before the first clip.</summary>
public interface IWarmable
{
    /// <summary>Loads the model; throws when it could not be warmed.</summary>
    Task WarmAsync(string? language);
}

/// <summary>What the last scan learned about a source on a runtime. Null means not known.</summary>
public interface ILiveness
{
    /// <summary>Whether the runtime answered.</summary>
    bool? Up { get; set; }

    /// <summary>Whether the runtime lists the model.</summary>
    bool? Listed { get; set; }

    /// <summary>Whether the model is in memory.</summary>
    bool? Loaded { get; set; }
}

/// <summary>A source that can ask its runtime whether the model is in memory right now.</summary>
public interface ILoadCheck
{
    /// <summary>True or false as the runtime says, null when it cannot say.</summary>
    Task<bool?> LoadedNowAsync(CancellationToken ct);
}

/// <summary>A source setting this app could not turn into a working source, and why.</summary>
public sealed record InvalidTextSource(string Id, string Name, string Message);
