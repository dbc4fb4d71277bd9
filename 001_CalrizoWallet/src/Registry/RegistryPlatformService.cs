using System.Text.Json;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Registry;

public sealed record RegistrySourceInfo(
    string Id,
    string Name,
    string? Kind,
    string Model,
    string Endpoint,
    IReadOnlyList<string> Skills,
    IReadOnlyList<string> Languages,
    string Runs,
    string? ProviderKind,
    bool Paid,
    bool Enabled,
    bool BuiltIn,
    bool HasApiKey,
    string State,
    string StateText);

/// <summary>
/// Holds the sources chosen for one skill and language, in the order given by OrderedSourceIds.
/// </summary>
public sealed record RegistryChainInfo(
    string Skill,
    string? Language,
    IReadOnlyList<string> OrderedSourceIds);

/// <summary>
/// LatencyMs and HttpStatus default to null, so a status can be built without them.
/// </summary>
public sealed record RegistryRuntimeInfo(
    string Kind,
    string Endpoint,
    bool Running,
    IReadOnlyList<RuntimeModel> Models,
    long? LatencyMs = null,
    int? HttpStatus = null);

public sealed record RegistryOperationResult(bool Ok, string Message, string? Id = null)
{
    public static RegistryOperationResult Success(string message, string? id = null) =>
        new(true, message, id);

    /// <summary>
    /// A failure never carries an Id; only Success can set one.
    /// </summary>
    public static RegistryOperationResult Failure(string message) =>
        new(false, message);
}

public sealed record RegistryTestResult(
    bool Ok,
    string Message,
    string? Detail = null,
    long? LatencyMs = null);
