using TalroVia.Application.Inventory;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Procurement;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Finalisation;

namespace TalroVia.Persistence.Procurement;

/// <summary>
/// The devices carried on one goods receipt, turned into movements, unit rows and links.
/// </summary>
public interface IDeviceCargo
{
    /// <summary>
    /// True when no line carried a device. The nudge that asks about devices is ordinary
    /// feedback on every sale; an empty box must cost it nothing at all.
    /// </summary>
    bool IsEmpty { get; }

    /// <summary>
    /// Movements for the receipt's lines, placed at the one location given.
    /// </summary>
    IReadOnlyList<StockMovementRequest> Movements(
        DeliveryPlan plan,
        Guid receiptUid,
        Guid locationUid,
        IReadOnlyList<StockedProduct> products);

    /// <summary>
    /// Takes the connection and stamps every unit with one creation time.
    /// </summary>
    IReadOnlyList<FinalisationRow> UnitRows(DatastoreConnection connection, long createdAtUtc);

    /// <summary>
    /// The constant links closing each packed line to the receipt line that took it in at.
    /// </summary>
    IReadOnlyList<FinalisationRow> LinkRows(IReadOnlyList<Guid> receiptLineUids);

    /// <summary>
    /// The one unit a factory-packed line carried, for the supplier reference the
    /// quantity-one rule put on it.
    /// </summary>
    Guid? SingleUnitOf(int line);

    /// <summary>
    /// What intaking the receipt's lines opened and closed, if anything, for the consequence
    /// the caller enqueues once it knows the receipt committed.
    /// </summary>
    IReadOnlyList<DeviceIntaked> Intaked();
}

/// <summary>
/// Supplies SQL fragments keyed on a caller-named receipt column, so they can be embedded in larger
/// queries.
/// </summary>
public interface IGoodsReceiptBillLinks
{
    /// <summary>
    /// The live bill's number for the receipt in that column, from the same source as
    /// LiveBillUidSql.
    /// </summary>
    string LiveBillNumberSql(string receiptUidColumn);

    /// <summary>
    /// The bill that receipt's lines are redetectable against self-receipt, paired with its
    /// number. Both come from the one reversal-aware place, so a refunded receipt and the
    /// column the estate mirror carries can never disagree about whether this bill is still
    /// a sale that stands.
    /// </summary>
    string LiveBillUidSql(string receiptUidColumn);
}
