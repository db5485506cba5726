/*
 * Serves a supplier report request through the GuardedOperation base, which is handed the audit
 * writer, branch and register ids. It names ReportViewSupplier as the permission the base
 * requires, and Report as the entity type recorded for refusals. Once run, it reads the suite from
 * the store and passes along whether the actor may see product costs and supplier balances.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

[EditionFeature(Feature.PurchaseOrders)]
public sealed class ViewSupplierReportOperation
    : GuardedOperation<SupplierReportRequest, SupplierReportSuite>
{
    private readonly ISupplierReportSuiteStore reports;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    public ViewSupplierReportOperation(
        ISupplierReportSuiteStore reports,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        ArgumentNullException.ThrowIfNull(audit);
        this.reports = reports;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewSupplier;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<SupplierReportSuite> ExecuteAsync(
        UserActor actor, SupplierReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The two flags let the store decide what to include for this actor, so one permission
        // gates opening the report while the others gate the cost and balance figures inside it.
        var costShown = actor.Permissions.Has(Permissions.ProductViewCost);
        var balanceShown = actor.Permissions.Has(Permissions.SupplierViewBalance);

        // The store read is synchronous, so its result is wrapped in an already completed task.
        return Task.FromResult(reports.Read(request, costShown, balanceShown));
    }
}
