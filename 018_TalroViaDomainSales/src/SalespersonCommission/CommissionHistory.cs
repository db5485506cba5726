using TalroVia.Core.Editions;

namespace TalroVia.Domain.Sales.SalespersonCommission;

/// <summary>
/// What reversing must be able to take back, per person — the earned side folded with the
/// reversals already recorded. Reversals are summed rather than recomputed, so each one reverses
/// exactly what its invoice earned even after rates changed.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public readonly record struct CommissionHistory(
    long EarnedBaseE4,
    long EarnedAmountE4,
    int RateBp,
    long ReversedBaseE4,
    long ReversedAmountE4,
    bool Pooled = false)
{
    /// <summary>How much earning is still there to reverse.</summary>
    public long RemainingBaseE4 => Math.Max(0, EarnedBaseE4 - ReversedBaseE4);

    /// <summary>The commission still owed back on <see cref="RemainingBaseE4"/>.</summary>
    public long RemainingAmountE4 => Math.Max(0, EarnedAmountE4 - ReversedAmountE4);
}
