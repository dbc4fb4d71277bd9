/*
 * Keeps an in-memory list of OpenRouter models read from the public model-listing endpoint, seeded
 * at construction from a raw JSON copy on disk. Find and Search read one snapshot object, and
 * Replace swaps in a whole new one, so readers never see a half-built list. RefreshAsync throttles
 * itself under a lock, then downloads and parses the listing. Only a non-empty parse replaces the
 * snapshot and rewrites the cache file. Failures other than the caller's own cancellation or
 * running out of memory come back as false, not as exceptions.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

/// Public OpenRouter model list, cached on disk.
public sealed partial class OpenRouterCatalog : IModelCatalog
{
    private sealed record Snapshot(
        IReadOnlyList<CatalogModel> All, IReadOnlyDictionary<string, CatalogModel> ByCanonical);

    private static readonly TimeSpan MaxAge = TimeSpan.FromHours(24);

    private const string Endpoint = "api/v1/models";
    private const int MaxListBytes = 12 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string? _cachePath;
    private readonly Uri _baseUrl;
    private readonly object _gate = new();
    /// <summary>
    /// Starts empty, so Loaded stays false until a cache file or a download yields at least one
    /// model.
    /// </summary>
    private volatile Snapshot _snapshot = new(
        [], new Dictionary<string, CatalogModel>(StringComparer.Ordinal));
    /// <summary>
    /// Time of the last download attempt, successful or not; its default value lets the first
    /// attempt through.
    /// </summary>
    private DateTime _checkedAt;

    public OpenRouterCatalog(HttpClient http, string? cachePath, Uri? baseUrl = null)
    {
        _http = http;
        _cachePath = cachePath;
        _baseUrl = baseUrl ?? OpenRouterAddress.Root;
        LoadCache();
    }

    public bool Loaded => _snapshot.All.Count > 0;
    public DateTime? ListedAt { get; private set; }

    public CatalogModel? Find(string name)
    {
        var key = ModelNames.Canon(name);
        // A name that canonicalises to an empty key never matches.
        return key.Length == 0 ? null :
            _snapshot.ByCanonical.TryGetValue(key, out var model) ? model : null;
    }

    public IReadOnlyList<CatalogModel> Search(
        string? query, CatalogFilter filter = CatalogFilter.Any,
        int limit = 40, string skill = "text.generate")
    {
        // Splits on spaces, tabs and slashes, so "openai/gpt 4" becomes the three words "openai",
        // "gpt" and "4", each of which must appear in the id or the name.
        var words = (query ?? "").ToLowerInvariant()
            .Split([' ', '\t', '/'], StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<CatalogModel> pool = _snapshot.All
            .Where(m => m.Serves(skill));
        if (filter == CatalogFilter.Free)
            pool = pool.Where(m => m.Free);
        if (filter == CatalogFilter.Cheap)
            pool = pool.Where(m => m.TypicalAnswerCost is { } c && c <= 0.002m);
        if (words.Length == 0)
            return pool.OrderByDescending(m => m.Created).Take(Math.Max(1, limit)).ToList();
        pool = pool.Where(m =>
        {
            var haystack = (m.Id + " " + m.Name).ToLowerInvariant();
            return words.All(w => haystack.Contains(w, StringComparison.Ordinal));
        });
        var first = words[0];
        // Ids that start with the first word, or have it just after a slash, rank ahead of other
        // matches. For "gpt", "openai/gpt-4o" ranks before a model that matches only by name.
        return pool
            .OrderBy(m => m.Id.StartsWith(first, StringComparison.OrdinalIgnoreCase) ||
                          m.Id.Contains("/" + first, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenByDescending(m => m.Created)
            .Take(Math.Max(1, limit))
            .ToList();
    }

    public async Task<bool> RefreshAsync(CancellationToken ct, bool force = false)
    {
        lock (_gate)
        {
            // The list is not refetched while a loaded list is under 24 hours old, or within 10
            // minutes of any earlier attempt. Force skips both checks. The stamp is set before the
            // request, so a failed attempt also waits 10 minutes, and concurrent callers return
            // false.
            if (!force && Loaded && DateTime.UtcNow - (ListedAt ?? DateTime.MinValue) < MaxAge)
                return false;
            if (!force && DateTime.UtcNow - _checkedAt < TimeSpan.FromMinutes(10))
                return false;
            _checkedAt = DateTime.UtcNow;
        }
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(30));
            using var response = await _http.GetAsync(
                new Uri(_baseUrl, Endpoint), HttpCompletionOption.ResponseHeadersRead,
                cts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var json = await BoundedHttp.ReadJsonAsync(
                response, cts.Token, MaxListBytes).ConfigureAwait(false);
            var list = Parse(json);
            // An empty or unreadable answer keeps the current list and cache.
            if (list.Count == 0) return false;
            Replace(list, DateTime.UtcNow);
            // The raw text is stored so LoadCache can run it through Parse again.
            SaveCache(json);
            return true;
        }
        // The 30-second cap is a failure like any other; only the caller's own cancellation goes on up.
        catch (Exception ex) when (ex is not OutOfMemoryException &&
                                   (ex is not OperationCanceledException || !ct.IsCancellationRequested))
        {
            return false;
        }
    }

    /// <summary>
    /// The listing's data array as models. An entry without an id is skipped, and a missing name
    /// is the id. Text that is not the listing's shape gives an empty list, not an error, so a bad
    /// cache file or answer leaves the current list in place.
    /// </summary>
    internal static IReadOnlyList<CatalogModel> Parse(string json)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(json); }
        catch (JsonException) { return []; }
        if (root is not JsonObject listing || listing["data"] is not JsonArray data)
            return [];
        var models = new List<CatalogModel>(data.Count);
        foreach (var item in data)
        {
            if (item is not JsonObject entry || Text(entry["id"]) is not { } id)
                continue;
            var architecture = entry["architecture"] as JsonObject;
            var pricing = entry["pricing"] as JsonObject;
            models.Add(new CatalogModel(
                id,
                Text(entry["name"]) ?? id,
                (int)Math.Clamp(Whole(entry["context_length"]), 0, int.MaxValue),
                Price(pricing?["prompt"]),
                Price(pricing?["completion"]),
                Whole(entry["created"]),
                Words(architecture?["input_modalities"]),
                Words(architecture?["output_modalities"])));
        }
        return models;
    }

    /// <summary>A whole number, or zero when the field is missing or not one.</summary>
    private static long Whole(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out long number) ? number : 0;

    private static IReadOnlyList<string>? Words(JsonNode? node)
    {
        if (node is not JsonArray array)
            return null;
        var words = new List<string>();
        foreach (var item in array)
        {
            // Keeps at most 8 distinct words of 1 to 24 ASCII letters, digits, hyphens or
            // underscores, and drops anything else; a result with no words is null.
            if (words.Count >= 8)
                break;
            if (item is JsonValue value && value.TryGetValue(out string? raw))
            {
                var word = raw.Trim().ToLowerInvariant();
                if (word.Length is > 0 and <= 24 && word.All(c =>
                        char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
                    !words.Contains(word))
                    words.Add(word);
            }
        }
        return words.Count == 0 ? null : words;
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue(out string? raw) && !string.IsNullOrWhiteSpace(raw) ?
            raw.Trim() : null;

    /// <summary>
    /// Takes the price as a decimal string or as a number. Anything outside 0 to 1 is null, so
    /// "0.000003" gives 0.000003 and "-1" gives null.
    /// </summary>
    private static decimal? Price(JsonNode? node)
    {
        if (node is not JsonValue v)
            return null;
        if (v.TryGetValue(out string? raw) &&
            decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            return d is >= 0 and <= 1 ? d : null;
        if (v.TryGetValue(out double n) && double.IsFinite(n) && n is >= 0 and <= 1)
            return (decimal)n;
        return null;
    }

    private void Replace(IReadOnlyList<CatalogModel> models, DateTime at)
    {
        var byCanonical = new Dictionary<string, CatalogModel>(StringComparer.Ordinal);
        // When two ids share a canonical key, the id without a colon is added first, and TryAdd
        // keeps it. Otherwise the order of the listing is kept.
        foreach (var model in models.OrderBy(m => m.Id.Contains(':') ? 1 : 0))
            byCanonical.TryAdd(model.Canonical, model);
        // The snapshot is replaced before ListedAt, so Loaded never reports a list that is not yet
        // readable.
        _snapshot = new Snapshot(models, byCanonical);
        ListedAt = at;
    }

    private void LoadCache()
    {
        if (_cachePath is null || !File.Exists(_cachePath))
            return;
        try
        {
            var parsed = Parse(File.ReadAllText(_cachePath));
            // The file's last write time becomes ListedAt, so a cache older than 24 hours counts
            // as stale on the first refresh.
            if (parsed.Count > 0) Replace(parsed, File.GetLastWriteTimeUtc(_cachePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private void SaveCache(string json)
    {
        if (_cachePath is null)
            return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            // Writing to a side file and then moving it over the cache keeps a half-written file
            // from being read on the next start.
            var tmp = _cachePath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _cachePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
