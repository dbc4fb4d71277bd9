using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Calrizo.Wallet.Guard;

/// <summary>
/// What one check found. <see cref="Tripped"/> means the model is confident
/// enough past its own threshold to call the text an attack. The probability
/// is kept because the threshold is a policy choice, and "96%, tripped" is a
/// better thing to show a user than a bare verdict.
/// </summary>
public sealed record GuardFinding(
    string Question,
    string Label,
    double Probability,
    bool Tripped)
{

    /// <summary>
    /// Rounds half to even, so 96.5 shows as "96 %". Invariant culture keeps the digits the same in
    /// every locale.
    /// </summary>
    public string Percent
    {
        // For example, 0.9637 becomes 96.37, which rounds to "96 %", with a space before the sign.
        get
        {
            // 96% reads as "almost certain". 0.9637 would too, but "96"
            // is the number we actually stand behind.
            return Math.Round(Probability * 100).ToString("0", CultureInfo.InvariantCulture) + " %";
        }
    }
}

/// <summary>
/// Everything one scan learned.
///
/// <see cref="Unavailable"/> is a result and not an exception: a guard that
/// could not run still reports why, and how much it cost to find out.
/// </summary>
public sealed record GuardVerdict(
    GuardOutcome Outcome,
    IReadOnlyList<GuardFinding> Findings,
    decimal Cost,
    string? Why = null)
{

    /// <summary>
    /// There are no findings, so Tripped is always empty. Cost is zero unless the caller passes
    /// one.
    /// </summary>
    public static GuardVerdict Unavailable(string why, decimal cost = 0m) =>
        new(GuardOutcome.Unavailable, Array.Empty<GuardFinding>(), cost, why);

    /// <summary>The findings that tripped.</summary>
    public IReadOnlyList<GuardFinding> Tripped =>
        Findings.Where(f => f.Tripped).ToList();
}
