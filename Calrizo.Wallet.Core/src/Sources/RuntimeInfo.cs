namespace Calrizo.Wallet.Sources;

/// <summary>
/// A local runtime: what to talk to (kind and address), whether it's up, what's installed, and
/// how long the probe took.
/// </summary>
public sealed record RuntimeInfo(string Kind, string Endpoint, bool Running,
    IReadOnlyList<RuntimeModel> Models, long? LatencyMs = null, int? HttpStatus = null);

/// <summary>
/// LoadedKnown defaults to false, so Loaded counts as reported only where a caller sets it.
/// </summary>
public sealed record RuntimeModel(string Id, string Name, long? SizeBytes, bool Loaded,
    bool LoadedKnown = false);
