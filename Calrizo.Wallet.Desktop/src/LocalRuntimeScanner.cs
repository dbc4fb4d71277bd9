/*
 * Builds a list of local model-runtime endpoints (two fixed loopback addresses plus any configured
 * ones), probes them all at once for their model lists, and returns one RuntimeInfo per endpoint,
 * marked reachable or not. Each list entry carries its own reader delegate: OpenAI-style endpoints
 * are read from `/models` and the Ollama one from `/api/tags`. Both readers map the JSON into
 * RuntimeModel through the shared Size and Loaded helpers. Network, parse and timeout failures
 * become unreachable entries instead of exceptions; cancelling the caller's token during the
 * overall wait is the exception that escapes.
 */
using System.Net.Http;
using System.Text.Json;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Desktop;

/// <summary>
/// Probes a fixed list of local inference runtimes plus any configured
/// endpoints; each probe is bounded by its own tight timeout so a missing
/// runtime costs a socket connect, nothing more.
/// </summary>
internal sealed class LocalRuntimeScanner : IRuntimeScanner
{
    /// <summary>
    /// Called afresh on every scan, so configuration changes apply without rebuilding the scanner.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> _configuredEndpoints;
    /// <summary>
    /// Shared by every probe; its 2-second Timeout backs up the per-probe cancellation token.
    /// </summary>
    private readonly HttpClient _probe = new() { Timeout = TimeSpan.FromSeconds(2) };

    public LocalRuntimeScanner(Func<IReadOnlyList<string>>? configuredEndpoints = null)
    {
        // Null yields an empty list, so only the two fixed runtimes are probed.
        _configuredEndpoints = configuredEndpoints ?? (() => Array.Empty<string>());
    }

    public async Task<IReadOnlyList<RuntimeInfo>> ScanAsync(CancellationToken ct)
    {
        // Kind and Endpoint are what the result reports, and Read fetches the models; the Ollama
        // reader ignores Endpoint and always queries its fixed address.
        var endpoints = new List<(string Kind, string Endpoint, Func<CancellationToken, Task<IReadOnlyList<RuntimeModel>>> Read)>
        {
            ("lmstudio", "http://127.0.0.1:1234/v1", token => ReadOpenAiAsync("http://127.0.0.1:1234/v1", token)),
            ("ollama", "http://127.0.0.1:11434", ReadOllamaAsync)
        };
        foreach (string endpoint in _configuredEndpoints())
        {
            if (!string.IsNullOrWhiteSpace(endpoint) && !endpoints.Any(x => x.Endpoint.Equals(endpoint, StringComparison.OrdinalIgnoreCase)))
                endpoints.Add(("openai-compatible", endpoint.TrimEnd('/'),
                    token => ReadOpenAiAsync(endpoint.TrimEnd('/'), token)));
        }

        // Every probe gets its own timeout, and the whole scan a hard wall
        // too, so a probe that never answers cannot keep ScanAsync from
        // completing.
        IEnumerable<Task<RuntimeInfo>> probes = endpoints.Select(async e =>
        {
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Linked to the caller's token, so either the caller or the 2-second limit cancels
                // this probe's request.
                timeout.CancelAfter(TimeSpan.FromSeconds(2));
                var models = await e.Read(timeout.Token).ConfigureAwait(false);
                return new RuntimeInfo(e.Kind, e.Endpoint, true, models);
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException
                or IOException or JsonException)
            {
                // A refused connection, a non-success status, a timeout or malformed JSON all
                // yield a not-available entry with no models, instead of failing the whole scan.
                return new RuntimeInfo(e.Kind, e.Endpoint, false, Array.Empty<RuntimeModel>());
            }
        });
        try
        {
            // Select is lazy, so the probes start only when WhenAll enumerates them. The 3-second
            // wall covers probes that ignore their token; caller cancellation here throws rather
            // than becoming a result.
            return await Task.WhenAll(probes).WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // When the wall expires, the results of probes that did finish are discarded and every
            // endpoint is reported unavailable.
            return endpoints.Select(e => new RuntimeInfo(e.Kind, e.Endpoint, false, Array.Empty<RuntimeModel>())).ToArray();
        }
    }

    private async Task<IReadOnlyList<RuntimeModel>> ReadOpenAiAsync(string endpoint, CancellationToken ct)
    {
        using HttpResponseMessage response = await _probe.GetAsync(endpoint.TrimEnd('/') + "/models", ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        // A body without a `data` array counts as a reachable runtime with no models.
        if (!document.RootElement.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            return Array.Empty<RuntimeModel>();
        // Entries without a string `id` get an empty Id and are filtered out by the Where.
        return data.EnumerateArray().Select(model => new RuntimeModel(
            model.TryGetProperty("id", out JsonElement id) ? id.GetString() ?? "" : "",
            model.TryGetProperty("name", out JsonElement name) ? name.GetString() : null,
            Size(model),
            Loaded(model),
            false)).Where(m => m.Id.Length > 0).ToArray();
    }

    private async Task<IReadOnlyList<RuntimeModel>> ReadOllamaAsync(CancellationToken ct)
    {
        using HttpResponseMessage response = await _probe.GetAsync("http://127.0.0.1:11434/api/tags", ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using JsonDocument document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
        if (!document.RootElement.TryGetProperty("models", out JsonElement models) || models.ValueKind != JsonValueKind.Array)
            return Array.Empty<RuntimeModel>();
        // Ollama lists its models under `models`, and `name` serves as both the Id and the display
        // name.
        return models.EnumerateArray().Select(model => new RuntimeModel(
            model.TryGetProperty("name", out JsonElement name) ? name.GetString() ?? "" : "",
            model.TryGetProperty("name", out JsonElement display) ? display.GetString() : null,
            Size(model),
            Loaded(model),
            false)).Where(m => m.Id.Length > 0).ToArray();
    }

    private static long? Size(JsonElement model)
    {
        // `size` is tried first, then `size_bytes`; {"size_bytes": 10} gives 10, and an absent or
        // non-integer value in both gives null.
        if (model.TryGetProperty("size", out JsonElement size) && size.TryGetInt64(out long bytes))
            return bytes;
        return model.TryGetProperty("size_bytes", out JsonElement alt) && alt.TryGetInt64(out long altBytes) ? altBytes : null;
    }

    private static bool Loaded(JsonElement model)
    {
        // Only a JSON true counts, so a string "true" or a missing property gives false.
        return model.TryGetProperty("loaded", out JsonElement loaded) && loaded.ValueKind == JsonValueKind.True;
    }
}
