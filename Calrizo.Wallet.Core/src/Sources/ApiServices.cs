using System;
using System.Collections.Generic;
using System.Linq;

namespace Calrizo.Wallet.Sources;

/// <summary>
/// An OpenAI-compatible cloud API that an agent may route inference through.
/// A service is a base URL plus a key stored under
/// <see cref="SecretName"/>, with <see cref="KeyPage"/> as the page where
/// the user creates that key.
///
/// <c>Demo</c> services (like LLM7.io) are shared no-signup endpoints that
/// are listed after the real ones. See <see cref="ApiServices.IsDemo"/>.
/// </summary>
public sealed record ApiService(
    string Id,
    string Name,
    string BaseUrl,
    string SecretName,
    string? Vendor,
    string KeyPage,
    bool Demo = false);

public static class ApiServices
{
    public const string Kind = "api";
    public const string Custom = "custom";

    /// <summary>Vault secret name for a service. A known id maps to its
    /// fixed name; <see cref="Custom"/> derives one from the configured
    /// endpoint's host, so each custom endpoint stores its own key.</summary>
    public static string SecretName(string service, string?endpoint)
    {
        // Lowercasing keeps "OpenAI" and "openai" on one secret name. It is also needed because
        // the comparison with Custom is case-sensitive.
        var id = (service ?? "").Trim().ToLowerInvariant();
        // Unknown ids fall back to the id itself, so "foo" becomes "api-key:foo". Both Z.ai
        // entries map to "zai", so one stored key serves the general and the coding endpoint.
        if (id != Custom) return "api-key:" + (Find(id)?.SecretName ?? id);
        // A missing or relative endpoint shares the single "api-key:custom" slot.
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri))
            return "api-key:custom";
        return "api-key:custom:" + uri.IdnHost.ToLowerInvariant();
    }

    public static readonly IReadOnlyList<ApiService> All =
    [
        new("openai", "OpenAI",
            "https://api.openai.com/v1", "openai", "openai",
            "https://platform.openai.com/api-keys"),
        new("anthropic", "Anthropic",
            "https://api.anthropic.com/v1", "anthropic", "anthropic",
            "https://console.anthropic.com/settings/keys"),
        new("google", "Google AI Studio",
            "https://generativelanguage.googleapis.com/v1beta/openai",
            "google", "google", "https://aistudio.google.com/apikey"),
        new("minimax", "MiniMax",
            "https://api.minimax.io/v1", "minimax", "minimax",
            "https://platform.minimax.io"),
        new("deepseek", "DeepSeek",
            "https://api.deepseek.com/v1", "deepseek", "deepseek",
            "https://platform.deepseek.com/api_keys"),
        new("xai", "xAI",
            "https://api.x.ai/v1", "xai", "x-ai", "https://console.x.ai"),
        new("zai", "Z.ai (GLM)",
            "https://api.z.ai/api/paas/v4", "zai", "z-ai",
            "https://z.ai/manage-apikey/apikey-list"),
        new("zai-coding", "Z.ai Coding Plan (GLM)",
            "https://api.z.ai/api/coding/paas/v4", "zai", "z-ai",
            "https://z.ai/manage-apikey/apikey-list"),
        new("mistral", "Mistral",
            "https://api.mistral.ai/v1", "mistral", "mistralai",
            "https://console.mistral.ai/api-keys"),
    ];

    /// <summary>The demo services, listed after the real ones in the picker.</summary>
    public static readonly IReadOnlyList<ApiService> Demo =
    [
        new("llm7", "LLM7.io (free demo)",
            "https://api.llm7.io/v1", "llm7", null, "https://llm7.io",
            Demo: true),
        new("ovh", "OVHcloud AI Endpoints (free demo)",
            "https://oai.endpoints.kepler.ai.cloud.ovh.net/v1", "ovh", null,
            "https://endpoints.ai.cloud.ovh.net", Demo: true),
    ];

    /// <summary>
    /// Matching trims the id and ignores case. All is searched before Demo, so a duplicate id
    /// resolves to the real service.
    /// </summary>
    public static ApiService? Find(string?id) =>
        string.IsNullOrWhiteSpace(id) ? null
            : All.Concat(Demo).FirstOrDefault(s =>
                s.Id.Equals(id.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Whether a service is a demo.</summary>
    public static bool IsDemo(string?service) => Find(service)?.Demo == true;

    /// <summary>Human-readable name for a service id; a <see cref="Custom"/>
    /// endpoint has none of its own, so it reads as "Other service".</summary>
    public static string NameOf(string?id) =>
        Find(id)?.Name ?? (id == Custom ? "Other service" : "API");
}
