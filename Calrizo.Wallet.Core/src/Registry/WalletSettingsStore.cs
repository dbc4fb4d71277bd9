/*
 * Records pairing an agent's consent inputs with the resulting decision, full-access flag and
 * optional error.
 */
namespace Calrizo.Wallet.Registry;

/// <summary>
/// When callers omit FullAccessAllowed, it defaults to true.
/// </summary>
public sealed record AgentConsentModel(AgentIdentity Identity, bool FullAccessWasPreviouslyGranted, bool FullAccessAllowed = true);

public sealed record AgentConsentAnswer(AgentConsentDecision Decision, bool FullAccess)
{
    public string? Error { get; init; }
}
