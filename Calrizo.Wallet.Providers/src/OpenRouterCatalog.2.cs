using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// <summary>The full, public listing of OpenRouter's models — no API key needed — behind a 24-hour disk cache.</summary>
/// <remarks>
/// One request serves the search box, the filter buttons and the cost shown for a model.
///
/// Reads are safe without a lock: the published snapshot is one immutable value, swapped atomically.
/// </remarks>
public sealed partial class OpenRouterCatalog : IModelCatalog
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);
    private const string Endpoint = "api/v1/models";
    /// <summary>
    /// A model counts as cheap when a typical answer costs at most 0.002 in the listing's currency;
    /// a model with no known cost never does.
    /// </summary>
    private const decimal CheapUpTo = 0.002m;

    /// <summary>The ceiling on the listing's size; a larger body is treated as a failure.</summary>
    private const int MaxListBytes = 12 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string? _cachePath;
    private readonly Uri _baseUrl;
    /// <summary>
    /// Starts empty rather than null, so Find and Search work before any load.
    /// </summary>
    private volatile Snapshot _snapshot = new(Array.Empty<CatalogModel>(), new Dictionary<string, CatalogModel>(StringComparer.Ordinal));
    private DateTime _checkedAt;
    private readonly object _gate = new();

    /// <param name="baseUrl">Where the listing is fetched from, so a test can point it at a counting server instead of the network.</param>
    public OpenRouterCatalog(HttpClient http, string? cachePath, Uri? baseUrl = null)
    {
        _http = http;
        _cachePath = cachePath;
        _baseUrl = baseUrl ?? new Uri("https://openrouter.ai/");
        LoadCache();
    }

    public bool Loaded => _snapshot.All.Count > 0;
    public DateTime? ListedAt { get; private set; }

    public CatalogModel? Find(string name)
    {
        var canonical = ModelNames.Canon(name);
        // An empty canonical name never matches, even if the map held such a key.
        return canonical.Length == 0 ? null : _snapshot.ByCanonical.TryGetValue(canonical, out var model) ? model : null;
    }

    public IReadOnlyList<CatalogModel> Search(string query, CatalogFilter filter = CatalogFilter.All, int limit = 40)
    {
        // Splitting on "/" lets "openai/gpt" match as two words, each searched in id and name.
        var words = (query ?? "").ToLowerInvariant().Split([' ', '\t', '/'], StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<CatalogModel> candidates = _snapshot.All;

        if (filter == CatalogFilter.Free)
        {
            candidates = candidates.Where(m => m.Free);
        }
        else if (filter == CatalogFilter.Cheap)
        {
            candidates = candidates.Where(m => m.TypicalAnswerCost is { } cost && cost <= CheapUpTo);
        }

        if (words.Length == 0)
        {
            // No query: newest first.
            return candidates.OrderByDescending(m => m.Created).Take(Math.Max(1, limit)).ToList();
        }

        candidates = candidates.Where(m =>
        {
            var haystack = (m.Id + " " + m.Name).ToLowerInvariant();
            return words.All(w => haystack.Contains(w, StringComparison.Ordinal));
        });

        // A match at the start of the id, or right after its provider's slash, ranks first.
        var first = words[0];
        return candidates
            .OrderBy(m => m.Id.StartsWith(first, StringComparison.OrdinalIgnoreCase) ||
                          m.Id.Contains("/" + first, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(m => m.Created)
            .Take(Math.Max(1, limit))
            .ToList();
    }

    public async Task<bool> RefreshAsync(CancellationToken ct, bool force = false)
    {
        // Only the decision and the timestamp sit under the lock; the fetch runs outside it, so a
        // second caller within ten minutes returns false rather than waiting.
        lock (_gate)
        {
            // Fresh enough to use: nothing to do.
            if (!force && Loaded && DateTime.UtcNow - (ListedAt ?? DateTime.MinValue) < MaxAge)
            {
                return false;
            }

            // Or recently asked: a failed or offline attempt is not retried on every call.
            if (!force && DateTime.UtcNow - _checkedAt < TimeSpan.FromMinutes(10))
            {
                return false;
            }
            // Set before the request, so a failed or cancelled attempt still holds off retries for
            // ten minutes.
            _checkedAt = DateTime.UtcNow;
        }

        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await _http.GetAsync(new Uri(_baseUrl, Endpoint), HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var text = await BoundedHttp.ReadJsonAsync(response, timeout.Token, MaxListBytes).ConfigureAwait(false);
            var models = Parse(text);
            if (models.Count == 0)
            {
                return false; // Keep what we have rather than blanking the field because of one empty response.
            }

            // Swaps the snapshot before saving, so a failed write to disk still leaves the new
            // list in memory.
            Replace(models, DateTime.UtcNow);
            SaveCache(text);
            return true;
        }
        catch (Exception problem) when (problem is not OutOfMemoryException && (problem is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            // Offline, an unexpected shape, or a body over the cap: keep the last catalogue, or none at all.
            return false;
        }
    }

    /// <summary>True when the model answers in text, or when its output kinds are not listed.</summary>
    private static bool SpeaksText(JsonNode? architecture) =>
        architecture?["output_modalities"] is not JsonArray outputs || outputs.Any(m => m is JsonValue value && value.TryGetValue<string>(out var name) && name == "text");

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) && !string.IsNullOrWhiteSpace(text) ? text.Trim() : null;

    private static decimal? Price(JsonNode? node)
    {
        if (node is not JsonValue value)
        {
            return null;
        }

        // The wire sends these as decimal strings; a number is read too, in case that ever changes.
        if (value.TryGetValue<string>(out var text) && decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
        {
            // Prices outside 0 to 1 per token are treated as unknown rather than kept.
            return parsed is >= 0 and <= 1 ? parsed : null;
        }
        return value.TryGetValue<double>(out var number) && double.IsFinite(number) && number is >= 0 and <= 1 ? (decimal)number : null;
    }

    private void Replace(IReadOnlyList<CatalogModel> models, DateTime at)
    {
        var byCanonical = new Dictionary<string, CatalogModel>(StringComparer.Ordinal);

        // Where two ids share a canonical name, the one without a variant suffix wins.
        foreach (var model in models.OrderBy(m => m.Id.Contains(':') ? 1 : 0))
        {
            byCanonical.TryAdd(model.Canonical, model);
        }

        _snapshot = new Snapshot(models, byCanonical);
        ListedAt = at;
    }

    private void LoadCache()
    {
        if (_cachePath is null || !File.Exists(_cachePath))
        {
            return;
        }

        try
        {
            var models = Parse(File.ReadAllText(_cachePath));
            if (models.Count > 0)
            {
                // The file's write time stands in for when it was listed, so its age governs the
                // 24-hour check.
                Replace(models, File.GetLastWriteTimeUtc(_cachePath));
            }
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void SaveCache(string json)
    {
        if (_cachePath is null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            var temporary = _cachePath + ".tmp";
            // Writing to a side file and then moving it over means a crash mid-write leaves the
            // old cache whole, never a truncated one.
            File.WriteAllText(temporary, json);
            File.Move(temporary, _cachePath, overwrite: true);
        }
        catch (Exception problem) when (problem is IOException or UnauthorizedAccessException)
        {
        }
    }

    private sealed record Snapshot(
        IReadOnlyList<CatalogModel> All,
        IReadOnlyDictionary<string, CatalogModel> ByCanonical);
}
