/*
 * Declares report.view.inventory as the required grant and serves the product movement report
 * through StockMovementRead.View, using the stock ledger and stocked product queries. The actor is
 * handed to that read, so anything that varies by grant is decided there and not by this class.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The guarded front door of the product movement report. Every column a report shows is one
/// the user could already read through the movement view.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewProductMovementReportOperation : GuardedOperation<StockMovementRequest2, StockMovementView>
{
    private readonly IStockLedgerQuery ledger;
    private readonly IStockedProductQuery products;
    
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    
    public ViewProductMovementReportOperation(IStockLedgerQuery ledger, IStockedProductQuery products, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Both queries are required, so a missing one fails when the operation is built rather
        // than when a report runs.
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(products);
        this.ledger = ledger;
        this.products = products;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewInventory;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StockMovementView> ExecuteAsync(UserActor actor, StockMovementRequest2 request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The read is synchronous, so its result is wrapped in a completed task. The request is
        // forwarded unchanged.
        return Task.FromResult(StockMovementRead.View(ledger, products, actor, request));
    }
}
