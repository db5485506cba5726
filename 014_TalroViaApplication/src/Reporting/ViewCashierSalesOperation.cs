using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>Reads the sales grouped by the staff member who operated the till, on the manager's authority - RPT-SAL-006's own permission key.</summary>
/// <remarks>
/// <para>
/// The cashier summary is gated on <c>Permissions.ReportViewStaffPerformance</c> at its own distinct key, separate from the report family's browse key
/// and from the profit key.
/// </para>
///
/// <para>
/// Cost and gross-profit are read only by a person who also holds the product-cost right; a person without it still reads the whole run, cost-free.
/// </para>
///
/// <para>Live, so branch-scoped, and sales data leaves the selling branch never.</para>
///
/// <para>
/// The read itself is recorded as a sensitive read, whose audit row carries the evidence.
/// </para>
/// </remarks>
[EditionFeature(Feature.MultiBranch)]
public sealed class ViewCashierSalesOperation : SalesReportOperation<SalesGroupRequest, SalesGroupReport>
{
    private readonly ISalesReportSuiteStore reports;

    public ViewCashierSalesOperation(ISalesReportSuiteStore reports, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
    }

    /// <summary>
    /// This report is gated on staff performance instead of the sales permission, so no further
    /// cashier check is needed inside.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ReportViewStaffPerformance;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override Task<SalesGroupReport> ExecuteAsync(UserActor actor, SalesGroupRequest request, CancellationToken cancellationToken)
    {
        // The request's grouping is ignored and forced to Cashier below, so a caller cannot widen
        // the summary to another grouping.
        ArgumentNullException.ThrowIfNull(actor);

        // Cost is not granted with cashier performance and is not granted with profit - each its own key.
        bool includeCost = SalesCostGate.Allows(actor, SalesGrouping.Cashier);

        // The sensitive read itself - no cancellation: it carries no claim-before-act transaction, and the audit-then-read order holds under any cancellation anyway.
        SalesGroupRequest byCashier = request with { Grouping = SalesGrouping.Cashier };
        // The sensitive read is recorded through SensitiveReads with the audit writer, and the
        // read runs as the delegate passed to it. An empty register uid is written as null.
        return Task.FromResult(SensitiveReads.Record(Audit,
            new SensitiveRead(SensitiveReadKind.StaffSales, actor.UserUid, OwnBranchUid, AuditEntityType.Report, null)
            {
                RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                Reason = FormattableString.Invariant($"sales-by-cashier {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"),
            },
            () => reports.ReadGroup(byCashier, includeCost)));
    }
}
