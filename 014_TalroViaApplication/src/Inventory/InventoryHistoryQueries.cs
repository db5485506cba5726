using TalroVia.Core.Auditing;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>
/// One line of an operator's document.
/// </summary>
public readonly record struct AdjustmentLineView(Guid ProductUid, Quantity Delta);

/// <summary>
/// A read request for the most recent adjustment documents at a location.
/// </summary>
public readonly record struct AdjustmentHistoryQuery(
    Guid LocationUid,
    int Limit);

/// <summary>
/// The most recent adjustment documents at a location, for a user holding the
/// inventory-view permission; refused while the register is locked.
/// </summary>
public sealed class ViewAdjustmentsOperation :
    TalroVia.Application.Security.GuardedOperation<AdjustmentHistoryQuery, IReadOnlyList<AdjustmentDocumentView>>
{
    /// <summary>The most documents one query returns; a limit outside
    /// 1..<see cref="PageSize"/> falls back to it.</summary>
    public const int PageSize = 100;

    private readonly IAdjustmentHistory history;

    internal ViewAdjustmentsOperation(
        IAdjustmentHistory history,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        this.history = history;
    }

    protected override TalroVia.Application.Security.PermissionKey RequiredPermission =>
        TalroVia.Application.Security.Permissions.InventoryView;

    // A plain query originates nothing.
    protected override TalroVia.Application.Security.OriginationClass Originates =>
        TalroVia.Application.Security.OriginationClass.None;

    /// <summary>
    /// Listing is refused while the register is locked, even though it changes nothing.
    /// </summary>
    protected override bool BlockedWhileLocked => true;

    // A refused query is audited against inventory adjustments.
    protected override TalroVia.Core.Auditing.AuditEntityType RefusedEntityType =>
        TalroVia.Core.Auditing.AuditEntityType.StockAdjustment;

    protected override Task<IReadOnlyList<AdjustmentDocumentView>> ExecuteAsync(
        TalroVia.Application.Security.UserActor actor,
        AdjustmentHistoryQuery request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Zero, negative or over-large limits all become PageSize: a request for 0 or 500 returns
        // at most 100 documents.
        int limit = request.Limit > 0 && request.Limit <= PageSize ? request.Limit : PageSize;
        // The history read runs synchronously; the result is wrapped in a completed task.
        return Task.FromResult(history.Recent(request.LocationUid, limit));
    }
}

/// <summary>
/// The inventory read operations, built once with the branch and register
/// they audit under.
/// </summary>
public sealed class InventoryHistoryQueries
{
    public InventoryHistoryQueries(
        IAdjustmentHistory history,
        INegativePositionQuery negatives,
        IStockLedgerQuery ledger,
        IStockedProductQuery products,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
    {
        // Checked here because the operation constructors do not check their own arguments.
        ArgumentNullException.ThrowIfNull(history);
        ArgumentNullException.ThrowIfNull(negatives);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(audit);
        // Both operations share the same audit writer, branch and register, fixed for the life of
        // this object.
        this.Adjustments = new ViewAdjustmentsOperation(
            history, audit, branchUid, registerUid);
        this.NegativeStock = new ViewNegativeStockOperation(
            negatives, ledger, products, audit, branchUid, registerUid);
    }

    public ViewAdjustmentsOperation Adjustments { get; }

    public ViewNegativeStockOperation NegativeStock { get; }
}
