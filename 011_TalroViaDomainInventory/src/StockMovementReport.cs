using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// One movement with the running position it leaves the stock in. The running figures belong
/// to this location only — the all-locations total exists only as a generated column in
/// SQL_Server_Database/sql/schema/041_inventory.sql.
/// </summary>
public sealed record StockMovementLine(
    StockLedgerEntry Entry,
    Quantity RunningQuantity,
    Money RunningValue);

/// <summary>
/// The stock card for one product at one location: the position before the range, every
/// movement in it, and the position it leaves.
/// </summary>
public sealed record StockMovementReport(
    Guid ProductUid,
    Guid LocationUid,
    StockValuation Opening,
    IReadOnlyList<StockMovementLine> Lines,
    StockValuation Closing);
