namespace Calrizo.Wallet.Engine;

/// <summary>Models that exist in the code but weren't found, and why — so the
/// skill can offer to run `ollama pull &lt;id&gt;`, or retarget the skill's
/// model=.</summary>
public sealed record ModelMiss(string Name, string Why, string ModelId = "");
