namespace Calrizo.Wallet.Providers;

/// <summary>
/// Executes one agent run for a provisioned agent.
/// </summary>
public interface IAgentRunner
{
    /// <summary>
    /// The token lets callers cancel a run before its result arrives.
    /// </summary>
    Task<AgentRunResult> RunAsync(AgentRun run, CancellationToken ct);
}
