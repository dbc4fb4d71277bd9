namespace Calrizo.Wallet.Providers;

/// <summary>
/// Where OpenRouter is reached. The catalog, chat and pictures, Scribe, the sign-in page and the
/// key exchange all hang off this one address: the real service, unless the CALRIZO_OPENROUTER_URL
/// variable names another (a run on this machine points it at the model stand-in on 127.0.0.1).
/// </summary>
public static class OpenRouterAddress
{
    public const string Variable = "CALRIZO_OPENROUTER_URL";

    /// <summary>
    /// The root, ending in "/". A value that is not an absolute http or https address is ignored.
    /// </summary>
    public static Uri Root =>
        Uri.TryCreate(Environment.GetEnvironmentVariable(Variable)?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var set)
        && set.Scheme is "http" or "https"
            ? set
            : new Uri("https://openrouter.ai/");

    /// <summary>The OpenAI-compatible API under the root, with no trailing slash.</summary>
    public static string Api => new Uri(Root, "api/v1").ToString();
}
