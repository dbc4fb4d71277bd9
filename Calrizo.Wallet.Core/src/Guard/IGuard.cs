using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Guard;

/// <summary>What one check decided.</summary>
public enum GuardOutcome
{
    /// <summary>Nothing tripped: the request may go on.</summary>
    Pass,

    /// <summary>At least one finding tripped: the request waits for the owner.</summary>
    Hold,

    /// <summary>The check could not run (no key, no judge, the day's limit spent, no usable answer).
    /// What happens then is the owner's choice (GuardSettings.StopWhenUnavailable).</summary>
    Unavailable,
}

/// <summary>The agent guard as the engine sees it.</summary>
public interface IGuard
{
    /// <summary>Checks one request a site makes of the owner's agent.</summary>
    Task<GuardVerdict> CheckRequestAsync(GuardRequest request, CancellationToken ct);

    /// <summary>Checks whether the goal a site states is risky for the owner's agent.</summary>
    Task<GuardVerdict> CheckPurposeAsync(string origin, string purpose, string abilities, CancellationToken ct);
}

/// <summary>The judge model the guard asks.</summary>
public interface IDecisionClient
{
    /// <summary>Whether the judge can be asked at all (its key resolves).</summary>
    bool HasKey { get; }

    /// <summary>
    /// The chance, 0..1, that each statement (name to wording) is true of the state, and what the
    /// call cost. Throws <see cref="DecisionException"/> when there is no usable answer.
    /// </summary>
    Task<DecisionAnswer> AskAsync(JsonObject state, IReadOnlyDictionary<string, string> statements, CancellationToken ct);
}
