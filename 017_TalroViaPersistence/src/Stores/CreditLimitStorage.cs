using TalroVia.Domain.Sales;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The customer row's credit limit column, read and written as the three cases the column's own CHECK
/// names: the shared -1, the fallback -2, or a disclosed limit that is zero or more.
///
/// Every other writer of the column writes Unlimited and no reader distinguishes the states, so this is
/// indistinguishable from today's behaviour until a caller passes a limit.
/// </summary>
internal static class CreditLimitStorage
{
    internal const long Unlimited = -1;
    internal const long Inherited = -2;

    /// <summary>
    /// Stored -1 passes through as unlimited; -2 falls to the group limit when it is zero or more,
    /// else the shop default floored at 0. A stored value below -2 also floors to 0. Example:
    /// stored -2, group null, shop default -5 gives 0.
    /// </summary>
    internal static long Effective(long stored, long? groupLimit, long shopDefault, bool isWalkIn = false) =>
        (stored, isWalkIn) switch
        {
            (Unlimited, _) => Unlimited,
            // A walk-in's tenders are SaleReceipt rows and PostInventory nets the settlement, so a credit
            // ledger line on the walk-in is a sale nothing else recorded.
            (Inherited, true) => 0,
            (Inherited, false) => groupLimit is { } group && group >= 0 ? group : Math.Max(0, shopDefault),
            _ => Math.Max(0, stored),
        };
}
