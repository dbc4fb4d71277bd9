using System.Text.Json;
using System.Text.Json.Nodes;

namespace Calrizo.Wallet.Sources;

/// <summary>Whether a model is in memory, asked of the runtime's own API: Ollama lists the loaded
/// models at <c>/api/ps</c>, LM Studio gives each model's state at <c>/api/v0/models</c>. Other
/// servers have no such API.</summary>
public static class LoadState
{
    /// <summary>How long the runtime gets to answer; this is a probe, not a call.</summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(2);

    /// <summary>
    /// True or false as the runtime says, null when it cannot say: another kind of server, no
    /// answer in time, an error, or a reply the wallet does not understand. Only the caller's own
    /// cancellation throws.
    /// </summary>
    public static async Task<bool?> QueryAsync(HttpClient http, string kind, Uri endpoint, string model, CancellationToken ct)
    {
        var k = kind.Trim().ToLowerInvariant();
        if (k is not ("ollama" or "lmstudio") || string.IsNullOrWhiteSpace(model)) return null;
        // The native API sits beside the OpenAI one, at the server's root rather than under /v1.
        var root = endpoint.GetLeftPart(UriPartial.Path).TrimEnd('/');
        if (root.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)) root = root[..^3];
        var url = new Uri(root + (k == "ollama" ? "/api/ps" : "/api/v0/models"));
        try
        {
            using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
            wait.CancelAfter(Wait);
            using var response = await http.GetAsync(url, wait.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return null;
            var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(wait.Token).ConfigureAwait(false));
            if (k == "ollama")
            {
                // Ollama names a model without a tag as ":latest".
                var names = new[] { model, model + ":latest" };
                return json?["models"] is JsonArray loaded
                    ? loaded.Any(m => names.Contains(Text(m?["model"])) || names.Contains(Text(m?["name"])))
                    : null;
            }

            var entry = (json?["data"] as JsonArray)?.FirstOrDefault(m => Text(m?["id"]) == model);
            return Text(entry?["state"]) switch
            {
                "loaded" => true,
                "not-loaded" => false,
                _ => null,
            };
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or InvalidOperationException
            || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
