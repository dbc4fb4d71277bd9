/*
 * Holds the verdict on an endpoint (allowed, loopback, needs confirmation, parsed URI, warning);
 * address details are added through copies made by with-expressions.
 */
using System.Net;
using System.Net.Sockets;

namespace Calrizo.Wallet.Registry;

public sealed record EndpointAssessment(bool Allowed, bool IsLoopback, bool NeedsConfirmation, Uri? Uri, string? Warning)
{
    public static EndpointAssessment Refused(string message) => new(false, false, false, null, message);
    /// <summary>
    /// An allowed result ignores Warning, and a refusal without one falls back to fixed text.
    /// </summary>
    public string Message => Allowed ? "allowed" : Warning ?? "The endpoint was refused.";
    public string? CanonicalEndpoint { get; init; } = "";
    public IReadOnlyList<string> ResolvedAddresses { get; init; } = [];
    public string? AddressClass { get; init; }
    public bool ContainsNonAsciiHost { get; init; }
    public EndpointAssessment WithAddress(IPAddress address)
        => this with { ResolvedAddresses = [address.ToString()], AddressClass = EndpointPolicy.ClassifyAddress(address) };
}
