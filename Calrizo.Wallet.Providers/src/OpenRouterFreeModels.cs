/*
 * Picks up to count free chat models the user has not yet added. It asks the catalog for up to 200
 * free models, keeps ids ending in ":free" that contain neither "embed" nor "-base", and drops any
 * whose id or canonical name matches a trimmed, case-insensitive entry in alreadyAdded. The rest
 * are ranked by largest context, then newest.
 */
using Calrizo.Wallet.Sources;

namespace Calrizo.Wallet.Providers;

public static class OpenRouterFreeModels
{
    public const int Count = 3;

    public static IReadOnlyList<CatalogModel> Pick(
        IModelCatalog catalog, IEnumerable<string> alreadyAdded, int count = Count)
    {
        var taken = alreadyAdded.Select(a => a.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return catalog.Search(null, CatalogFilter.Free, limit: 200)
            .Where(m => m.Id.EndsWith(":free", StringComparison.OrdinalIgnoreCase))
            .Where(m => !m.Id.Contains("embed", StringComparison.OrdinalIgnoreCase) &&
                        !m.Id.Contains("-base", StringComparison.OrdinalIgnoreCase))
            .Where(m => !taken.Contains(m.Id) && !taken.Contains(m.Canonical))
            .OrderByDescending(m => m.ContextLength).ThenByDescending(m => m.Created)
            .Take(count)
            .ToList();
    }
}
