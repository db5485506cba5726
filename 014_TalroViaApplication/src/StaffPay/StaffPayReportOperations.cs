/*
 * Builds three staff-pay reports, each as a guarded operation whose base is given two permission
 * keys, told to block while locked and to file refusals as report entries. Every ExecuteAsync
 * first answers NotCoordinator with no report when the branch check finds a client branch.
 * Otherwise it reads figures, writes one read-audit entry naming the report code and its dates,
 * and returns a Reported verdict. The attendance summary is derived from attendance days. The pay
 * register and the advances report take per-person lines from the money reader, attach names from
 * the user store and add ledger balances from the statement query.
 */
namespace TalroVia.Application.StaffPay;

// THE THREE REPORTS OF THE MONEY SURFACE.
//
//   rpt-stf-001  Attendance summary — one row per person, over the range.
//   rpt-stf-002  Pay register — for a range, by person: earned, deductions,
//                recoveries, net, paid, unpaid, with the employee cost and the
//                net salaries payable from the books beside it.
//   rpt-stf-003  Advances and loans — outstanding receivables, by person.

using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// rpt-stf-001. Permission set: staff.attendance.mark AND report.view.employee,
/// server-checked. Refused on a client branch.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewAttendanceSummaryReportOperation
    : GuardedOperation<StaffPayReportRequest, StaffPayReportView<AttendanceSummaryReport>>
{
    private readonly StaffPayServices services;
    /// <summary>
    /// Optional and passed unchanged to the client check on every run.
    /// </summary>
    private readonly BranchRoleSource? branchRole;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    /// <summary>
    /// Invoked when the read audit is written, not at construction, so the register current at
    /// report time is recorded; it may yield null.
    /// </summary>
    private readonly Func<Guid?> registerUid;

    /// <summary>
    /// Only services is null-checked here; audit, branch and register go to the base for refusals
    /// and are also kept for the read audit written after success.
    /// </summary>
    public ViewAttendanceSummaryReportOperation(
        StaffPayServices services,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(services);
        this.services = services;
        this.branchRole = branchRole;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// With the next line this forms the two-key set; the attendance report pairs the employee
    /// report key with the attendance mark key.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.ReportViewEmployee;
    protected override PermissionKey? AlsoRequiredPermission => Permissions.AttendanceMark;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<StaffPayReportView<AttendanceSummaryReport>> ExecuteAsync(
        UserActor actor, StaffPayReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The client check runs before any read, so a refused branch touches no data and writes no
        // read-audit entry.
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayReportView<AttendanceSummaryReport>(
                StaffPayReportVerdict.NotCoordinator, null);
        }

        var today = services.Today();
        var reader = new AttendanceReader(services);
        var rows = new List<AttendanceSummaryRow>();
        foreach (var person in reader.Read(request.Range.From, request.Range.To, today))
        {
            // A person with no pattern or no shift start keeps zero late minutes.
            var lateMinutes = 0;
            if (person.Pattern?.ShiftStart is { } shift)
            {
                // Shift start as minutes past midnight, e.g. 09:30 gives 9*60+30 = 570, the same
                // scale as FirstInMinute.
                var shiftMinute = shift.Hour * 60 + shift.Minute;
                // Lateness is summed over every returned day with a first entry, while the totals
                // below count only in-service days.
                foreach (var day in person.Days.Where(d => d.FirstInMinute is not null))
                {
                    var first = day.FirstInMinute!.Value;
                    // Only arrivals after the shift count and early ones are not netted off: first
                    // entries at 585 and 560 against 570 give 15 + 0 = 15.
                    if (first > shiftMinute) lateMinutes += first - shiftMinute;
                }
            }

            rows.Add(new AttendanceSummaryRow(
                person.Person.Uid, PayInputBuilder.NameOf(person.Person),
                AttendanceReader.TotalsOf(person.Days.Where(d => d.IsInService)),
                lateMinutes));
        }

        // Grand totals are column sums of the per-person rows; with no rows every column is zero.
        var totals = new AttendanceTotals(
            rows.Sum(r => r.Totals.Present), rows.Sum(r => r.Totals.HalfDays),
            rows.Sum(r => r.Totals.Absent), rows.Sum(r => r.Totals.PaidLeave),
            rows.Sum(r => r.Totals.WeekOffs), rows.Sum(r => r.Totals.Holidays),
            rows.Sum(r => r.Totals.NotMarked),
            rows.Sum(r => r.Totals.Minutes), rows.Sum(r => r.Totals.MissingExits));

        // Written only on the success path, after the rows are built; the detail is the report
        // code and the range ends in invariant year-month-day form.
        PayReadAudit.Record(
            audit, actor, branchUid, registerUid(),
            FormattableString.Invariant($"rpt-stf-001 {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"));

        return new StaffPayReportView<AttendanceSummaryReport>(
            StaffPayReportVerdict.Reported,
            new AttendanceSummaryReport(
                request.Range, rows, totals, rows.Sum(r => r.MinutesLate)));
    }
}

/// <summary>
/// rpt-stf-002 — pay register. Permission set: pay.view AND report.view.employee.
/// The owner's number ("did I pay closer to 2,05,000?") is the NET column, by
/// person.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewPayRegisterReportOperation
    : GuardedOperation<StaffPayReportRequest, StaffPayReportView<PayRegisterReport>>
{
    private readonly StaffPayServices services;
    private readonly IStaffPayMoneyReader money;
    private readonly IFinancialStatementQuery statements;
    private readonly Currency currency;
    private readonly BranchRoleSource? branchRole;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;

    public ViewPayRegisterReportOperation(
        StaffPayServices services,
        IStaffPayMoneyReader money,
        IFinancialStatementQuery statements,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(money);
        ArgumentNullException.ThrowIfNull(statements);
        this.services = services;
        this.money = money;
        this.statements = statements;
        this.currency = currency;
        this.branchRole = branchRole;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewEmployee;
    protected override PermissionKey? AlsoRequiredPermission => Permissions.PayView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<StaffPayReportView<PayRegisterReport>> ExecuteAsync(
        UserActor actor, StaffPayReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayReportView<PayRegisterReport>(
                StaffPayReportVerdict.NotCoordinator, null);
        }

        // Per-person lines, their total and the payslip figures all come from the money reader for
        // the whole range.
        var figures = money.PayRegister(request.Range.From, request.Range.To);
        // Rows sort by display name, case-insensitive under the current culture; staff not found
        // get an empty name and so sort first.
        var rows = figures.Lines
            .Select(line => new PayRegisterRow(NameOf(line.StaffUid), line))
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // From the books: the employee cost over the range (only with the right
        // to see profit figures) and the net salaries payable at the range end.
        var employeeCost = actor.Permissions.Has(Permissions.ReportViewProfit)
            ? statements.Rollup(request.Range, null).BalanceOf(5600, currency)
            : (Money?)null;
        // Read as at the range end rather than over the range, and returned whether or not the
        // actor may see profit figures; the employee cost above stays null without that right.
        var netPayable = statements
            .AsAt(request.Range.To, null)
            .BalanceOf(2400, currency);

        PayReadAudit.Record(
            audit, actor, branchUid, registerUid(),
            FormattableString.Invariant($"rpt-stf-002 {request.Range.From:yyyy-MM-dd}..{request.Range.To:yyyy-MM-dd}"));

        // The reader's total and payslip figures pass into the report unchanged, beside the two
        // ledger figures.
        return new StaffPayReportView<PayRegisterReport>(
            StaffPayReportVerdict.Reported,
            new PayRegisterReport(
                request.Range, rows, figures.Total, figures.Payslips,
                employeeCost, netPayable));
    }

    /// <summary>
    /// Returns an empty string for an unknown staff id instead of failing, so one missing user does
    /// not stop the register.
    /// </summary>
    private string NameOf(Guid staffUid)
    {
        var user = services.Users.Find(staffUid);
        return user is null ? string.Empty : PayInputBuilder.NameOf(user);
    }
}

/// <summary>
/// rpt-stf-003 — advances and loans. Permission set: pay.view AND
/// report.view.employee.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewAdvancesAndLoansReportOperation
    : GuardedOperation<StaffPayReportRequest, StaffPayReportView<AdvanceLoanReport>>
{
    private readonly StaffPayServices services;
    private readonly IStaffPayMoneyReader money;
    private readonly IFinancialStatementQuery statements;
    private readonly Currency currency;
    private readonly BranchRoleSource? branchRole;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Func<Guid?> registerUid;

    public ViewAdvancesAndLoansReportOperation(
        StaffPayServices services,
        IStaffPayMoneyReader money,
        IFinancialStatementQuery statements,
        Currency currency,
        IAuditWriter audit,
        Guid branchUid,
        Func<Guid?> registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(money);
        ArgumentNullException.ThrowIfNull(statements);
        this.services = services;
        this.money = money;
        this.statements = statements;
        this.currency = currency;
        this.branchRole = branchRole;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.ReportViewEmployee;
    protected override PermissionKey? AlsoRequiredPermission => Permissions.PayView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override async Task<StaffPayReportView<AdvanceLoanReport>> ExecuteAsync(
        UserActor actor, StaffPayReportRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        if (await StaffPayChecks.IsClientAsync(branchRole, cancellationToken).ConfigureAwait(false))
        {
            return new StaffPayReportView<AdvanceLoanReport>(
                StaffPayReportVerdict.NotCoordinator, null);
        }

        // This report is a point-in-time view at the range end; the range start is not used.
        var asAt = request.Range.To;
        var figures = money.AdvancesAndLoans(asAt);
        // Same name lookup and empty-name fallback as the pay register, done inline, with the same
        // culture-aware ordering.
        var rows = figures.Lines
            .Select(line =>
            {
                var user = services.Users.Find(line.StaffUid);
                return new AdvanceLoanRow(user is null ? string.Empty : PayInputBuilder.NameOf(user), line);
            })
            .OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        // Both ledger balances come from one statement at the same date as the reader's figures,
        // so book and reader amounts can be set side by side.
        var statement = statements.AsAt(asAt, null);
        var bookAdvances = statement.BalanceOf(1600, currency);
        var bookLoans = statement.BalanceOf(1610, currency);

        // The audit detail carries only the as-at date, matching the single date the report
        // covers.
        PayReadAudit.Record(
            audit, actor, branchUid, registerUid(),
            FormattableString.Invariant($"rpt-stf-003 {asAt:yyyy-MM-dd}"));

        // The reader's advance and loan totals are passed alongside the two book balances without
        // being reconciled here.
        return new StaffPayReportView<AdvanceLoanReport>(
            StaffPayReportVerdict.Reported,
            new AdvanceLoanReport(
                asAt, rows, figures.Advance, figures.Loan, bookAdvances, bookLoans));
    }
}
