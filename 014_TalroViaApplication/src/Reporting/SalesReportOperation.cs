using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>The shape every live sales report operation takes.</summary>
/// <remarks>
/// Live, so branch-scoped, and on the sales permission (the Profit report also requires profit). Sales data never leaves the selling branch.
/// Narrowing a report to one cashier needs staff performance; asked for without it, the refusal is audited.
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public abstract class SalesReportOperation<TRequest, TResult> : GuardedOperation<TRequest, TResult>
{
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;

    /// <summary>
    /// The writer is kept here as well as handed to the base, so derived reports can record their
    /// own audit rows through Audit.
    /// </summary>
    protected SalesReportOperation(IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid) {
        ArgumentNullException.ThrowIfNull(audit);
        this.audit = audit;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// Every sales report runs on the sales permission unless a derived class overrides it, as the
    /// cashier summary does.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ReportViewSales;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    /// <summary>
    /// Reads stay on the branch this operation was built for; derived reports use it to stamp their
    /// audit rows.
    /// </summary>
    protected Guid OwnBranchUid => branchUid;

    protected IAuditWriter Audit => audit;

    /// <summary>
    /// Whether the caller may run the report with the filter given: a filter that narrows by cashier needs staff performance.
    /// Returning false means the narrowing was refused, and that refusal has been audited.
    /// </summary>
    protected async Task<bool> MayNarrowByCashierAsync(UserActor actor, ReportFilter filter, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // Nothing is audited when the filter does not narrow by cashier or the right is held; only
        // the refusal leaves a row.
        if (!filter.NarrowsByCashier || actor.Permissions.Has(Permissions.ReportViewStaffPerformance))
            return true;

        // The audit row names the missing permission as its after value, so the record shows which
        // right was lacking.
        await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, entityUid: null,
            before: AuditValue.Absent, after: AuditValue.FromText(Permissions.ReportViewStaffPerformance.Name), cancellationToken).ConfigureAwait(false);
        return false;
    }
}
