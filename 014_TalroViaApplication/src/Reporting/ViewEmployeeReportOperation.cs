using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// Reads the worker-level reports — what a particular pair of hands did.
///
/// This originates nothing, so there is no Outcome to carry on the record. <c>BlockedWhileLocked</c>
/// stays, so a worker cannot read while the store is locked.
///
/// Print is not an operation any more. This class builds <see cref="EmployeeReportSuite"/>,
/// and the suite is recomputed from the pinned request rather than carried across.
///
/// Every read is recorded as a <see cref="SensitiveReadKind.StaffPerformance"/> row. Its reason is the report
/// id and the date range.
///
/// A cashier needs this screen — it is how she checks her own shift — so <see cref="Permissions.ReportViewEmployee"/>
/// alone unlocks her own row. Without <see cref="Permissions.ReportViewStaffPerformance"/> the filter is forced
/// to her, and the suite is <see cref="EmployeeReportSuite.PinnedTo"/> her rather than rendered blank. Naming
/// anyone else without that permission is refused: an audit row records the attempt, and a refused suite is
/// returned, so reading another person's figures as a cashier is never silent.
/// </summary>
[EditionFeature(Feature.Reporting)]
public sealed class ViewEmployeeReportOperation
    : GuardedOperation<EmployeeReportRequest, EmployeeReportSuite>
{
    private readonly IEmployeeReportSuiteStore reports;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Currency currency;

    public ViewEmployeeReportOperation(IEmployeeReportSuiteStore reports, IAuditWriter audit,
        Guid branchUid, Func<Guid?>? registerUid, Currency currency)
        : base(audit, branchUid, registerUid)
    {
        // Only the store is null-checked here; audit, the branch and the register source are
        // handed to the base operation first.
        ArgumentNullException.ThrowIfNull(reports);
        this.reports = reports;
        this.audit = audit;
        this.branchUid = branchUid;
        this.currency = currency;
    }

    /// <summary>
    /// Reading originates nothing, so no Outcome is carried on the audit record.
    /// </summary>
    protected override OriginationClass Originates => OriginationClass.None;
    /// <summary>
    /// Kept on, so a worker cannot read reports while the store is locked.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    /// <summary>
    /// The base checks this before ExecuteAsync runs; it is all a cashier needs to see her own row.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ReportViewEmployee;

    /// <summary>
    /// Refusal is audited (see the class doc). The one entity with exactly this meaning, rather than a
    /// borrowed one — a report is not a sale, and the log should not say it was.
    /// </summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<EmployeeReportSuite> ExecuteAsync(
        UserActor actor, EmployeeReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var filter = request.Filter;
        Guid? pinned = null;

        // Only staff without the staff-performance permission get here; managers keep whatever
        // filter they asked for, including none.
        if (!actor.Permissions.Has(Permissions.ReportViewStaffPerformance))
        {
            // Naming someone else is the only thing this permission withholds. Asking about herself is
            // asking about the one shift she has a right to see, so it is not refused — the filter is set
            // to her and the suite is marked as pinned, rather than the screen simply coming back empty.
            if (filter.CashierUid is Guid named && named != actor.UserUid)
            {
                // The refusal is written before returning, so naming a colleague always leaves a
                // PermissionDenied row that names the withheld permission.
                await AuditAsync(actor, AuditAction.OperationRefused, AuditEntityType.Report, null,
                    AuditValue.Absent, AuditValue.FromText(Permissions.ReportViewStaffPerformance.Name),
                    cancellationToken, null, "").ConfigureAwait(false);
                // No SensitiveRead is recorded on this path and the store is never read; the
                // refused suite keeps the request's report, range and currency.
                return EmployeeReportSuite.Refused(request.Report, request.Range, currency);
            }

            // A null CashierUid lands here too, so "everyone" becomes "just me" rather than the
            // whole staff.
            filter = filter with { CashierUid = actor.UserUid };
            // Stays null for managers, so their suite is never marked as pinned.
            pinned = actor.UserUid;
        }

        // Pin the filter the check above settled on.
        var pinnedRequest = request with { Filter = filter };

        // No OriginationClass, so Record is called bare — there is no Outcome to carry on the record.
        // What it stamps is the fixed StaffPerformance kind and who asked.
        var suite = SensitiveReads.Record(
            audit,
            new SensitiveRead(SensitiveReadKind.StaffPerformance, actor.UserUid, branchUid,
                AuditEntityType.Report, null)
            {
                RegisterUid = OwnRegisterUid == Guid.Empty ? null : OwnRegisterUid,
                // What was read — the report and its date range, so two reads of different weeks are not
                // the same row.
                Reason = IdOf(request.Report)
                    + FormattableString.Invariant($" {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"),
            },
            // Recomputed from what was pinned, never handed across.
            () => reports.Read(pinnedRequest));

        // Stamped after Record so the store cannot override it: null for managers, the cashier's
        // own uid otherwise.
        return suite with { PinnedTo = pinned };
    }

    /// <summary>
    /// The id a report is audited under.
    /// </summary>
    internal static string IdOf(EmployeeReport report) => report switch
    {
        EmployeeReport.SalesByStaff => "rpt-emp-001",
        EmployeeReport.Discounts => "rpt-emp-002",
        EmployeeReport.Returns => "rpt-emp-003",
        EmployeeReport.Voids => "rpt-emp-004",
        EmployeeReport.Approvals => "rpt-emp-008",
        EmployeeReport.SignIns => "rpt-emp-011",
        _ => throw new ArgumentOutOfRangeException(nameof(report)),
    };
}
