namespace Calrizo.Wallet.Sources;

/// <summary>
/// Which models a catalogue search keeps. The desktop's names reach the same three filters:
/// All and Unrestricted are Any, Paid is Cheap (the "Cheap" button).
/// </summary>
public enum CatalogFilter
{
    Any = 0,
    Free = 1,
    Cheap = 2,
    All = Any,
    Unrestricted = Any,
    Paid = Cheap,
}

/// <summary>A provider's list of models with their prices.</summary>
public interface IModelCatalog
{
    /// <summary>Whether there is a list at all.</summary>
    bool Loaded { get; }

    /// <summary>The model known by this name in canonical form, or null.</summary>
    CatalogModel? Find(string name);

    /// <summary>The models that serve the skill and match every word of the query, best first.</summary>
    IReadOnlyList<CatalogModel> Search(string? query, CatalogFilter filter = CatalogFilter.Any,
        int limit = 40, string skill = "text.generate");
}

/// <summary>The catalogue of a source that has none: nothing is listed, nothing is found.</summary>
public sealed class EmptyCatalog : IModelCatalog
{
    public static EmptyCatalog Instance { get; } = new();

    public bool Loaded => false;

    public CatalogModel? Find(string name) => null;

    public IReadOnlyList<CatalogModel> Search(string? query, CatalogFilter filter = CatalogFilter.Any,
        int limit = 40, string skill = "text.generate") => [];
}

/// <summary>Looks for local runtimes and the models they offer.</summary>
public interface IRuntimeScanner
{
    /// <summary>One entry per runtime probed, running or not.</summary>
    Task<IReadOnlyList<RuntimeInfo>> ScanAsync(CancellationToken ct);
}
