using System;

namespace TalneBex.Internal;

/// <summary>The names this version of the gate knows; anything else in a grant or call is refused.</summary>
internal static class Rules
{
    public static readonly string[] KnownLimits = { "maxClipSeconds", "maxTextChars", "maxCallsPerMinute" };

    /// <summary>Providers that keep the data on the visitor's own machines.</summary>
    public static readonly string[] LocalProviders = { "local-model", "home-server" };

    /// <summary>Every provider kind a call may name: the local ones, a cloud service behind an API key, or a subscription.</summary>
    public static readonly string[] ProviderKinds = { "local-model", "home-server", "api-key", "subscription" };

    /// <summary>The manifest's privacy settings.</summary>
    public static readonly string[] PrivacyValues = { "any", "local-only" };

    public static bool Has(string[] names, string value) => value != null && Array.IndexOf(names, value) >= 0;
}
