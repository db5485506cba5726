/*
 * Declares report.view.inventory as the required grant and reads the stock valuation from the
 * inventory report store. It passes two independent flags: product.view.cost for cost figures and
 * report.view.profit for estimated profit. The store sees only these flags, so the same request
 * can arrive in any of four combinations.
 */
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The guarded front door of the stock valuation report. Product cost and estimated profit
/// columns answer additionally to product.view.cost and report.view.profit.
/// </summary>
[EditionFeature(Feature.Reports)]
public sealed class ViewStockValuationOperation : GuardedOperation<InventoryReportRequest, StockValuationReport>
{
    private readonly IInventoryReportSuiteStore reports;
    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    
    public ViewStockValuationOperation(IInventoryReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewInventory;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StockValuationReport> ExecuteAsync(UserActor actor, InventoryReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        var canSeeCost = actor.Permissions.Has(Permissions.ProductViewCost);
        // Checked separately from cost, so a user may hold profit without cost or cost without
        // profit.
        var canSeeProfit = actor.Permissions.Has(Permissions.ReportViewProfit);
        // The store read is synchronous, so its result is wrapped in a completed task.
        return Task.FromResult(reports.ReadStockValuation(request, canSeeCost, canSeeProfit));
    }
}
