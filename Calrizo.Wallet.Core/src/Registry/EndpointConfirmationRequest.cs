namespace Calrizo.Wallet.Registry;

/// <summary>
/// Information shown to a human before an agent can be bound to a non-loopback endpoint.
/// </summary>
public sealed record EndpointConfirmationRequest(string AgentName, string Endpoint, string Model, string Label)
{
    /// <summary>
    /// Starts as the endpoint as entered unless an initializer supplies another value.
    /// </summary>
    public string CanonicalEndpoint { get; init; } = Endpoint;

    public string? Warning { get; init; }

    /// <summary>
    /// Empty, not null, when unset.
    /// </summary>
    public IReadOnlyList<string> ResolvedAddresses { get; init; } = [];

    public string? AddressClass { get; init; }

    public bool ContainsNonAsciiHost { get; init; }

    public bool IsLoopback { get; init; }
}
