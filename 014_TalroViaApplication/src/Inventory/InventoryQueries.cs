using TalroVia.Application.Security;
using TalroVia.Core.Auditing;

namespace TalroVia.Application.Inventory;

/// <summary>
/// The user-facing entry points over the inventory read model. One object because
/// one station arrangement owns the stock panel: when the stations split, this is
/// the thing that splits with it, not a pattern repeated in every file.
/// </summary>
public sealed class InventoryQueries
{
    public InventoryQueries(
        IStockPositionQuery positions,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(levels);
        ArgumentNullException.ThrowIfNull(audit);

        StockPanel = new ViewStockOnHandOperation(positions, products, levels, audit, branchUid, registerUid);
        Movements = new ViewStockMovementsOperation(ledger, products, audit, branchUid, registerUid);
        LowStock = new ViewLowStockOperation(positions, products, levels, audit, branchUid, registerUid);
        ComposeReorder(products, levels, audit, branchUid, registerUid, branchRole);
        ShopValue = new ViewStockValueOperation(positions, audit, branchUid, registerUid);
    }

    public ViewStockOnHandOperation StockPanel { get; }

    public ViewStockMovementsOperation Movements { get; }

    public ViewLowStockOperation LowStock { get; }

    /// <summary>
    /// Setting reorder thresholds rests on the role the actor holds in the branch,
    /// read through the injected branch role source.
    /// </summary>
    public SetReplenishmentLevelsOperation SetLevels { get; private set; } = null!;

    public ViewReplenishmentLevelsOperation Levels { get; private set; } = null!;

    public ViewReplenishmentLevelsOfManyOperation LevelsOfMany { get; private set; } = null!;

    private void ComposeReorder(
        IStockedProductQuery products,
        IReplenishmentStore levels,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole)
    {
        SetLevels = new SetReplenishmentLevelsOperation(
            products, levels, audit, branchUid, registerUid, branchRole);
        Levels = new ViewReplenishmentLevelsOperation(products, levels, audit, branchUid, registerUid);
        LevelsOfMany = new ViewReplenishmentLevelsOfManyOperation(products, levels, audit, branchUid, registerUid);
    }

    /// <summary>
    /// The shop's stock value. It is not folded into the per-product reads: it is
    /// one figure for the shop rather than one per product, so a consumer shows it
    /// beside whichever of them it uses.
    /// </summary>
    public ViewStockValueOperation ShopValue { get; }
}
