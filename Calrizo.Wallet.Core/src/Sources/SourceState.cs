namespace Calrizo.Wallet.Sources;

/// <summary>Whether a source can serve the next call, and if not, what it is missing.</summary>
public enum SourceState
{
    /// <summary>It can be asked now.</summary>
    Ready,

    /// <summary>It needs an API key that is not there.</summary>
    NeedsKey,

    /// <summary>No model is chosen, or the runtime does not offer the chosen one.</summary>
    NeedsModel,

    /// <summary>Something on this computer is missing, such as the agent's program.</summary>
    NeedsSetup,

    /// <summary>It was set up, but cannot be reached or used just now.</summary>
    Unavailable,
}
