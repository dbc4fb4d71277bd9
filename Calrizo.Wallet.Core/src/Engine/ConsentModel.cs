namespace Calrizo.Wallet.Engine;

/// <summary>What the consent pop shows for an origin: one row per provider, the budget, and the flags that shape the answer.</summary>
public sealed record ConsentModel(
    string Origin,
    string Host,
    bool Secure,
    string Summary,
    IReadOnlyList<ConsentRow> Rows,
    decimal Budget,
    decimal? BudgetBefore,
    bool AutoDecide,
    bool IsDifference,
    string? PausedNote = null,
    bool FromLink = false,
    LimitsAsk? Limits = null,
    string? CheckCode = null,
    bool CheckRequired = false,
    bool Handed = false,
    bool ShowModelNames = true)
{
    /// <summary>
    /// True when any row marked required cannot be served; with no rows at all this stays false,
    /// since Any over an empty list is false.
    /// </summary>
    public bool MissingRequired => Rows.Any(r => r.Required && !r.CanServe);
}

/// <summary>The person's answer: allow or not, the budget, what was left off, and which models they picked.</summary>
public sealed record ConsentAnswer(
    bool Allow,
    decimal Budget,
    bool AutoDecide,
    IReadOnlyList<string> LeftOff,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? Models = null,
    bool ShowNames = true,
    bool UseSiteLimits = true,
    bool CheckConfirmed = false)
{
    /// <summary>
    /// One shared decline: zero budget, nothing left off, and Models left null.
    /// </summary>
    public static readonly ConsentAnswer Declined =
        new(false, 0m, false, Array.Empty<string>());
}
