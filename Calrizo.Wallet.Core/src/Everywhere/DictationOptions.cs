namespace Calrizo.Wallet.Everywhere;

/// <summary>
/// How long a recording may run before it ends on its own, and how short one
/// may be before it is not worth sending to the speech model.
/// </summary>
public sealed record DictationOptions
{
    public TimeSpan MaxRecording { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Compared with the sample count at 16000 a second: 0.3 s means 4800 samples.
    /// </summary>
    public double MinSeconds { get; init; } = 0.3;
}
