using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One held quantity that is below zero, in scaled units.
/// </summary>
public readonly record struct NegativeStockRow(Guid ProductUid, Guid LocationUid, long ScaledUnits);

/// <summary>
/// One entry of a position's record on the branch and in the period this device is on.
/// </summary>
public sealed record NegativeCause(
    Guid EntryUid,
    Quantity QuantityDelta,
    MovementReason Reason,
    StockSourceType SourceType,
    Guid SourceUid,
    Guid UserUid,
    DateTimeOffset OccurredAt,
    DateOnly BusinessDay,
    Money? UnitCostApplied,
    Money? CostEffect)
{
    /// <summary>
    /// The entry a position's record shows: its facts, and its cost only to a holder of
    /// product.view_cost.
    /// </summary>
    public static NegativeCause From(StockLedgerEntry entry, bool mayViewCost)
    {
        // Cost is blanked here rather than by the caller, so a report built through this path
        // never carries cost to someone without the permission.
        ArgumentNullException.ThrowIfNull(entry);
        return new(
            entry.Uid,
            entry.QuantityDelta,
            entry.Reason,
            entry.SourceType,
            entry.SourceUid,
            entry.UserUid,
            entry.OccurredAt,
            entry.BusinessDay,
            UnitCostApplied: mayViewCost ? entry.UnitCostApplied : null,
            CostEffect: mayViewCost ? entry.CostEffect : null);
    }
}

/// <summary>
/// The list a need asks for: at most fifty positions that are below zero and whether there are
/// more than that, with the cause a need names beside each.
/// </summary>
public readonly record struct NegativeStockReport(IReadOnlyList<NegativePosition> Positions, bool MoreThanReported)
{
    /// <summary>Nothing is below zero.</summary>
    public static NegativeStockReport Empty { get; } = new(Array.Empty<NegativePosition>(), MoreThanReported: false);
}

/// <summary>
/// Reads, on this device, the positions below zero and the movements that put each of them
/// there, on one branch, for one holder of inventory.view.
/// Read only — an adjustment, a receipt, or a transfer from the order it names is a named
/// later need.
/// </summary>
public sealed class ViewNegativeStockOperation : GuardedOperation<int, NegativeStockReport>
{
    /// <summary>What one query reads however bad a shift was.</summary>
    public const int PageSize = 50;

    private readonly INegativePositionQuery positions;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;

    internal ViewNegativeStockOperation(
        INegativePositionQuery positions,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid) : base(audit, branchUid, registerUid)
    {
        this.positions = positions;
        this.ledger = ledger;
        this.products = products;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockMovement;

    /// <inheritdoc />
    protected override Task<NegativeStockReport> ExecuteAsync(
        UserActor actor, int request, CancellationToken cancellationToken)
    {
        // The request is passed on unchecked; View clamps it to the page size.
        ArgumentNullException.ThrowIfNull(actor);
        return Task.FromResult(NegativeStockRead.View(positions, ledger, products, actor, request));
    }
}

/// <summary>The reading a holder of inventory.view gets on this device.</summary>
internal static class NegativeStockRead
{
    /// <summary>At most a page of below-zero positions and the ordered movements that took each there.</summary>
    internal static NegativeStockReport View(
        INegativePositionQuery positions,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        UserActor actor,
        int request)
    {
        // A request of zero, a negative one or one above fifty falls back to the full page of
        // fifty, so no caller can widen a single read.
        int take = request is > 0 && request <= ViewNegativeStockOperation.PageSize
            ? request
            : ViewNegativeStockOperation.PageSize;
        // One row beyond the page is asked for only to learn whether more exist; with take 50, a
        // 51st row sets more to true and is never shown.
        IReadOnlyList<NegativeStockRow> below = positions.BelowZero(take + 1);
        bool more = below.Count > take;
        var result = new List<NegativePosition>();
        // The cost permission is read once for the whole report, so every cause in it either shows
        // cost or hides it alike.
        bool mayViewCost = actor.Permissions.Has(Permissions.ProductViewCost);

        foreach (NegativeStockRow row in below.Take(take))
        {
            // A position whose product is no longer found is left out of the list, though it still
            // counted toward the page and toward more.
            StockedProduct? product = products.Find(row.ProductUid);
            if (product is null)
            {
                continue;
            }
            // Only the product's base unit is needed, to turn the held scaled units into a
            // quantity.
            result.Add(Replay(ledger, row, product.Value.BaseUnit, mayViewCost));
        }
        return new NegativeStockReport(result, more);
    }

    private static NegativePosition Replay(
        IStockLedgerQuery ledger,
        NegativeStockRow row,
        Unit baseUnit,
        bool mayViewCost)
    {
        // All eight other filters are left open, so the whole record of this product at this
        // location is read before the crossing is sought.
        IReadOnlyList<StockLedgerEntry> entries = ledger.Read(new StockLedgerQuery(
            row.ProductUid,
            row.LocationUid,
            null,
            null,
            null,
            null,
            null,
            null));

        // A negative start means no crossing below zero was found in the entries read.
        int start = NegativeStockCrossing.Last(entries);

        // No baseline within reach is missing history of this device, not the answer the screen
        // asked for: no cause is given and no time is named, because the account names none.
        // A multi-step reconstruction from an earlier account is the named need's.
        if (start < 0)
        {
            return new NegativePosition(
                row.ProductUid,
                row.LocationUid,
                Quantity.FromScaledUnits(row.ScaledUnits, baseUnit),
                WentNegativeAt: null,
                Causes: Array.Empty<NegativeCause>());
        }

        // The causes run from the crossing entry to the last one read, in the order the ledger
        // returned them, and the first one's time is the report's since.
        return new NegativePosition(
            row.ProductUid,
            row.LocationUid,
            Quantity.FromScaledUnits(row.ScaledUnits, baseUnit),
            WentNegativeAt: entries[start].OccurredAt,
            Causes: [.. entries.Skip(start)
                .Select(entry => NegativeCause.From(entry, mayViewCost))]);
    }
}
