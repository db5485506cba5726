/*
 * Declares report.view.inventory as the required grant. It passes the integer request, along with
 * the negative position, stock ledger and stocked product queries, to NegativeStockRead.View
 * together with the actor. Unlike the cost-gated inventory reports, no grant flags are computed
 * here, so any shaping by the actor's grants is left to that shared read.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The guarded front door of the negative stock report. Every column answers to the same
/// report.view.inventory.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewNegativeStockReportOperation : GuardedOperation<int, NegativeStockReport>
{
    private readonly INegativePositionQuery positions;
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;
    
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    
    /// <summary>
    /// Each query is required, so a null one fails when the operation is built rather than when a
    /// report first runs.
    /// </summary>
    public ViewNegativeStockReportOperation(INegativePositionQuery positions, IStockLedgerQuery ledger, IStockedProductQuery products, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(positions);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        this.positions = positions;
        this.ledger = ledger;
        this.products = products;
    }
    
    protected override PermissionKey RequiredPermission => Permissions.ReportViewInventory;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<NegativeStockReport> ExecuteAsync(UserActor actor, int request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The read runs synchronously, so its result is wrapped in a completed task. The integer
        // request is forwarded unchanged.
        return Task.FromResult(NegativeStockRead.View(positions, ledger, products, actor, request));
    }
}
