/*
 * Declares report.view.inventory as the required grant and reads the stock flow report from the
 * inventory report store. Whether the user holds product.view.cost is worked out here and passed
 * as a flag, so two users sending the same request can receive different reports.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The guarded front door of the stock flow report. Product cost columns answer additionally to
/// product.view.cost — a user without it receives a materially different report.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewStockFlowOperation : GuardedOperation<InventoryReportRequest, StockFlowReport>
{
    private readonly IInventoryReportSuiteStore reports;
    
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    
    public ViewStockFlowOperation(IInventoryReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewInventory;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StockFlowReport> ExecuteAsync(UserActor actor, InventoryReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Evaluated on each call against the acting user rather than fixed when the operation is
        // built.
        var canSeeCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // The store read is synchronous, so its result is wrapped in a completed task.
        return Task.FromResult(reports.ReadStockFlow(request, canSeeCost));
    }
}
