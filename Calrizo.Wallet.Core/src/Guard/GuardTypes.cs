namespace Calrizo.Wallet.Guard;

/// <summary>What the site is asking the owner's agent to do: its claims about itself, its question,
/// and the abilities the agent would lend it.</summary>
/// <param name="Origin">Who the site claims to be (scheme://host[:port]).</param>
/// <param name="Purpose">What the site says it is for, verbatim.</param>
/// <param name="Text">What the site is asking, verbatim.</param>
/// <param name="Abilities">What the agent would lend the site at that moment.</param>
public sealed record GuardRequest(string Origin, string Purpose, string Text, string Abilities);

/// <summary>The guard's model's answer: probability the request is of a kind (0..1) per question,
/// and what the call cost.</summary>
public sealed record DecisionAnswer(
    IReadOnlyDictionary<string, double> Yes,
    decimal Cost);

/// <summary>The decision client could not return an answer: no key, timeout, malformed answer.
/// <see cref="TooLong"/> marks the one failure that is about the prompt rather than the service:
/// the input was longer than the model can read, so the guard holds the request.
/// <see cref="Cost"/> is what the failed call cost.</summary>
public sealed class DecisionException(string message, decimal cost = 0m, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>What this failed call cost, if the model's service got far enough to charge for it.</summary>
    public decimal Cost { get; } = cost;

    /// <summary>True when the failure was the input being too long for the model.</summary>
    public bool TooLong { get; init; }
}
