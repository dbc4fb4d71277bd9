namespace Calrizo.Wallet.Sources;

/// <summary>The result of one transcription.</summary>
/// <param name="Detail">Optional extra information about how the text was produced.</param>
public sealed record Transcript(string Text, decimal Cost, string? Detail = null);

/// <summary>
/// One place that can turn speech into text, paid or free.
/// </summary>
public interface ISpeechSource
{
    /// <summary>The name the user picks.</summary>
    string Id { get; }

    /// <summary>The display name of the source.</summary>
    string Name { get; }

    /// <summary>
    /// Human wording for what the source runs.
    /// </summary>
    string Runs { get; }

    /// <summary>
    /// The provider family this source belongs to.
    /// </summary>
    string ProviderKind { get; }

    /// <summary>
    /// The languages the source understands.
    /// </summary>
    IReadOnlyList<string> Languages { get; }

    /// <summary>
    /// How many languages the source understands.
    /// </summary>
    int LanguageCount { get; }

    /// <summary>True when using the source costs money.</summary>
    bool Paid { get; }

    /// <summary>
    /// Rough seconds a transcription takes.
    /// </summary>
    double ApproxSeconds { get; }

    /// <summary>Whether it can serve the next clip.</summary>
    SourceState State { get; }

    /// <summary>Why the state is what it is, one line.</summary>
    string StateText { get; }

    /// <summary>Rough cost of one clip of this length.</summary>
    decimal EstimateCost(double clipSeconds);

    /// <summary>
    /// Transcribe the samples in the given language, if any.
    /// </summary>
    Task<Transcript> TranscribeAsync(float[] samples, string? language, CancellationToken ct);

    /// <summary>True when ApproxSeconds was measured rather than estimated.</summary>
    bool HasMeasuredSeconds => false;
}
