namespace Calrizo.Wallet.Registry;

/// <summary>
/// The visitor's windows for agents: whether an agent may manage the wallet, and the key field an
/// agent may open. The agent never sees the typed key.
/// </summary>
public interface IAgentConsentUi
{
    Task<AgentConsentAnswer> AskAgentAsync(AgentConsentModel model, CancellationToken ct);

    Task<RegistryOperationResult> RequestApiKeyEntryAsync(ApiKeyEntryRequest request, CancellationToken ct);
}

/// <summary>Asks the visitor before an agent's source may reach another computer or port.</summary>
public interface IEndpointConfirmationUi
{
    Task<bool> ConfirmEndpointAsync(EndpointConfirmationRequest request, CancellationToken ct);
}

/// <summary>Asks the visitor whether removing a source deletes its saved key (true) or keeps it.</summary>
public interface ISecretDeletionUi
{
    Task<bool> ConfirmSecretDeletionAsync(SecretDeletionRequest request, CancellationToken ct);
}

/// <summary>
/// A key field for one source. Actor is who asked (written in the activity log); AgentId limits
/// how often one agent may open the field.
/// </summary>
public sealed record ApiKeyEntryRequest(string SourceId, string SourceName, string Actor, string? AgentId,
    bool AgentInitiated, bool FullAccess);

public sealed record SecretDeletionRequest(string SourceId, string SourceName, string Actor);

/// <summary>
/// Another agent prompt held the visitor's attention for longer than the wait allows.
/// </summary>
public sealed class RegistryPromptBusyException : Exception
{
    public RegistryPromptBusyException()
        : base("The visitor is answering another wallet window; try again in a minute.") { }

    public RegistryPromptBusyException(string message) : base(message) { }
}
