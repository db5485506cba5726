/*
 * Declares report.view.inventory as its required grant and hands the expiry request to the
 * inventory report store. It also passes whether the user holds product.view.cost, so the store
 * can include or leave out cost figures.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The guarded front door of the expiring stock report. Product cost columns answer
/// additionally to product.view.cost.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewExpiringStockOperation : GuardedOperation<ExpiryRequest, ExpiringStockReport>
{
    private readonly IInventoryReportSuiteStore reports;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    
    public ViewExpiringStockOperation(IInventoryReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewInventory;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<ExpiringStockReport> ExecuteAsync(UserActor actor, ExpiryRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Checked on each call against the acting user, so a grant change takes effect on the next
        // run. The store receives only this flag, not the actor.
        var canSeeCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // The store read is synchronous, so its result is wrapped in a completed task.
        return Task.FromResult(reports.ReadExpiringStock(request, canSeeCost));
    }
}
