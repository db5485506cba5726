using TalroVia.Core.Monetary;
namespace TalroVia.Application.Procurement;

/// <summary>Whether an order has to be approved before it binds.</summary>
public static class PurchaseOrderThreshold
{
    /// <summary>
    /// A zero or negative threshold disables approval entirely, even for unpriced lines. Example:
    /// limit 500, total 600, unapproved gives true; approved gives false.
    /// </summary>
    public static bool NeedsApproval(Money total, Money threshold, bool approved, int unpricedLines = 0)
        => !approved && threshold.ScaledUnits > 0 && (unpricedLines > 0 || total.ScaledUnits > threshold.ScaledUnits);
    // Whether the unpriced clause alone is what flags it — derived from the two evaluations.
    public static bool NeededBecauseUnpriced(Money total, Money threshold, bool approved, int unpricedLines)
        => NeedsApproval(total, threshold, approved, unpricedLines) && !NeedsApproval(total, threshold, approved, 0);
}
