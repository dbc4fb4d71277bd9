using System.Net;
using System.Net.Sockets;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Registry;

/// <summary>
/// Which model addresses the wallet may use, and which an agent may only use after the visitor
/// confirmed them. The standard local runtime ports on this computer need no confirmation.
/// </summary>
public static class EndpointPolicy
{
    /// <summary>LM Studio, Ollama and the Llama app on their usual ports.</summary>
    public static readonly IReadOnlySet<int> StandardLoopbackPorts = new HashSet<int> { 1234, 11434, LocalRuntimes.LlamaPort };

    /// <summary>
    /// Checks the address as written, without asking DNS. An agent's address needs the visitor's
    /// confirmation unless it is this computer on a standard runtime port.
    /// </summary>
    public static EndpointAssessment Check(string? endpoint, bool fromAgent)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
            return EndpointAssessment.Refused("The source needs an endpoint address.");
        if (!Uri.TryCreate(endpoint.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            return EndpointAssessment.Refused("The endpoint must be a complete http or https address, such as http://127.0.0.1:1234/v1.");
        if (uri.UserInfo.Length > 0)
            return EndpointAssessment.Refused("The endpoint must not carry a user name or password.");
        if (uri.Query.Length > 0 || uri.Fragment.Length > 0)
            return EndpointAssessment.Refused("The endpoint must not carry a query or a fragment.");
        var literal = IPAddress.TryParse(uri.Host.Trim('[', ']'), out var address) ? address : null;
        if (literal is not null && ClassifyAddress(literal) == "unusable")
            return EndpointAssessment.Refused("The endpoint address cannot reach one computer.");
        var loopback = literal is null ? uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase) : IPAddress.IsLoopback(literal);
        // A punycode label shows as other letters once decoded, so it counts as well.
        var nonAscii = uri.Host.Any(c => c > 127) || uri.IdnHost.Contains("xn--", StringComparison.OrdinalIgnoreCase);
        string? warning = null;
        if (!loopback && uri.Scheme == "http") warning = "Plain http to another computer is not encrypted.";
        if (nonAscii) warning = (warning is null ? "" : warning + " ") + "The computer's name holds letters outside plain ASCII; check it is the one you mean.";
        var host = literal is { AddressFamily: AddressFamily.InterNetworkV6 } ? "[" + literal + "]" : literal?.ToString() ?? uri.IdnHost.ToLowerInvariant();
        var assessment = new EndpointAssessment(true, loopback, fromAgent && (!loopback || !StandardLoopbackPorts.Contains(uri.Port)), uri, warning)
        {
            CanonicalEndpoint = uri.Scheme + "://" + host + (uri.IsDefaultPort ? "" : ":" + uri.Port) + uri.AbsolutePath.TrimEnd('/'),
            ContainsNonAsciiHost = nonAscii,
            AddressClass = loopback ? "loopback" : null,
        };
        return literal is null ? assessment : assessment.WithAddress(literal);
    }

    /// <summary>
    /// Check, then the addresses a name resolves to. A name that resolves to nothing, to an
    /// address that reaches no single computer, or to more than one kind of network is refused.
    /// </summary>
    public static async Task<EndpointAssessment> AssessAsync(string? endpoint, bool fromAgent,
        Func<string, CancellationToken, Task<IPAddress[]>> resolve, CancellationToken ct)
    {
        var assessment = Check(endpoint, fromAgent);
        if (!assessment.Allowed || assessment.ResolvedAddresses.Count > 0) return assessment;
        IPAddress[] addresses;
        try { addresses = await resolve(assessment.Uri!.IdnHost, ct).WaitAsync(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false); }
        catch (Exception error) when (error is SocketException or TimeoutException or ArgumentException)
        {
            return EndpointAssessment.Refused("The endpoint name could not be resolved.");
        }
        var classes = addresses.Select(ClassifyAddress).Distinct().ToList();
        if (classes.Count == 0 || classes.Contains("unusable"))
            return EndpointAssessment.Refused("The endpoint name does not lead to one usable computer.");
        if (classes.Count > 1)
            return EndpointAssessment.Refused("The endpoint name leads to computers on different networks (" + string.Join(", ", classes) + ").");
        return assessment with
        {
            ResolvedAddresses = addresses.Select(a => Plain(a).ToString()).Distinct().ToList(),
            AddressClass = classes[0],
        };
    }

    /// <summary>
    /// loopback, private (home networks, including 100.64.0.0/10 and fc00::/7), link-local,
    /// public, or unusable (unspecified, multicast, broadcast).
    /// </summary>
    public static string ClassifyAddress(IPAddress address)
    {
        address = Plain(address);
        if (IPAddress.IsLoopback(address)) return "loopback";
        if (address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any) || address.Equals(IPAddress.Broadcast) || address.IsIPv6Multicast)
            return "unusable";
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var b = address.GetAddressBytes();
            if (b[0] >= 224 || b[0] == 0) return "unusable";
            if (b[0] == 169 && b[1] == 254) return "link-local";
            if (b[0] == 10 || (b[0] == 172 && (b[1] & 0xF0) == 16) || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && (b[1] & 0xC0) == 64))
                return "private";
            return "public";
        }
        if (address.IsIPv6LinkLocal) return "link-local";
        if (address.IsIPv6UniqueLocal || address.IsIPv6SiteLocal) return "private";
        return "public";
    }

    /// <summary>
    /// At connection time a confirmed source may reach an address the visitor saw, or another
    /// address of the same network class; a name that later points elsewhere is refused.
    /// </summary>
    public static bool IsAllowedAtUse(IPAddress address, string? confirmedClass, IEnumerable<string>? confirmedAddresses)
    {
        var plain = Plain(address);
        var kind = ClassifyAddress(plain);
        if (kind == "unusable") return false;
        if (confirmedAddresses?.Contains(plain.ToString()) == true) return true;
        return confirmedClass is not null && kind == confirmedClass;
    }

    private static IPAddress Plain(IPAddress address) => address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
}
