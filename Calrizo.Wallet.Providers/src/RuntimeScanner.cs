using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>
/// Looks at the local runtimes the settings name: whether each answers, and which models it
/// lists. The probes go through the source set's client, so they keep to the same address rules as
/// a call. Endpoints come in the shape SourceSet.ScannerEndpoint gives: LM Studio and ollama
/// without their /v1, any other server as written; kinds come trimmed and in lower case.
/// </summary>
public sealed class RuntimeScanner : IRuntimeScanner
{
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(2);

    private readonly HttpClient _http;
    private readonly Func<IEnumerable<(string Kind, string Endpoint)>> _endpoints;

    public RuntimeScanner(HttpClient http, Func<IEnumerable<(string Kind, string Endpoint)>> endpoints)
    {
        _http = http;
        _endpoints = endpoints;
    }

    /// <summary>One entry per distinct kind and address, all probed at once.</summary>
    public async Task<IReadOnlyList<RuntimeInfo>> ScanAsync(CancellationToken ct)
    {
        var targets = _endpoints().Where(e => e.Endpoint.Length > 0).Distinct().ToArray();
        return await Task.WhenAll(targets.Select(t => ProbeAsync(t.Kind, t.Endpoint, ct))).ConfigureAwait(false);
    }

    private async Task<RuntimeInfo> ProbeAsync(string kind, string endpoint, CancellationToken ct)
    {
        // ollama lists its models at /api/tags by name, LM Studio at /v1/models by id, any other
        // server at models under its own address.
        var (path, list, key) = kind switch
        {
            "ollama" => ("/api/tags", "models", "name"),
            "lmstudio" => ("/v1/models", "data", "id"),
            _ => ("/models", "data", "id"),
        };
        var watch = Stopwatch.StartNew();
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ProbeTimeout);
            using var response = await _http.GetAsync(endpoint.TrimEnd('/') + path, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return new RuntimeInfo(kind, endpoint, false, [], watch.ElapsedMilliseconds, (int)response.StatusCode);
            var json = JsonNode.Parse(await BoundedHttp.ReadJsonAsync(response, timeout.Token).ConfigureAwait(false));
            // A runtime that answers without a list is running with no models.
            var models = (json as JsonObject)?[list] is JsonArray items
                ? items.OfType<JsonObject>()
                    .Select(m => ChatCompletions.Str(m[key]))
                    .OfType<string>()
                    .Where(id => id.Length > 0)
                    .Select(id => new RuntimeModel(id, id, null, false))
                    .ToArray()
                : [];
            return new RuntimeInfo(kind, endpoint, true, models, watch.ElapsedMilliseconds, (int)response.StatusCode);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or IOException
                                   || e is OperationCanceledException && !ct.IsCancellationRequested)
        {
            // Not answering within the probe's two seconds reads as not running.
            return new RuntimeInfo(kind, endpoint, false, []);
        }
    }
}
