using TalroVia.Domain.Inventory;

namespace TalroVia.Persistence.Finance;

/// <summary>
/// Which stock reasons the cost fold replays, and which of those post a money fact.
/// </summary>
public static class CostFoldReasons
{
    /// <summary>
    /// Only these reasons post a money fact. Every other replayed reason moves quantity and cost
    /// without a posting. They are the reasons 2, 3, 4 and 20 the pending-days query picks.
    /// </summary>
    public static bool Posts(MovementReason reason) =>
        reason is MovementReason.Sale or MovementReason.SaleReturn or MovementReason.VoidReversal
            or MovementReason.CustomerExchange;

    /// <summary>
    /// Whether the reason is replayed by the pool. Every known reason is; an unknown one throws rather
    /// than silently fall out of the pool.
    /// </summary>
    public static bool IsReplayed(MovementReason reason) => reason switch
    {
        >= MovementReason.OpeningStock and <= MovementReason.CostCorrection => true,
        _ => throw new ArgumentOutOfRangeException(nameof(reason), reason,
            "A movement reason must say whether the cost fold replays it (O1333). "
            + "Falling through would leave it out of the pool and nothing would say so."),
    };

    /// <summary>
    /// Whether the row is a purchase reversal rather than a sale-side one. Both carry the same
    /// reason; the origin - source type 4, a purchase receipt - is what separates them.
    /// </summary>
    public static bool IsPurchaseSideReversal(MovementReason reason, int sourceType) =>
        reason == MovementReason.VoidReversal && sourceType == 4; // source_type_purchase_receipt

    /// <summary>Every replayed reason as an ordered 'n,n,n' list.</summary>
    internal static string ReplayedReasonList { get; } = string.Join(',', MovementReasons.All
        .Where(IsReplayed)
        .Select(reason => ((int)reason).ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
