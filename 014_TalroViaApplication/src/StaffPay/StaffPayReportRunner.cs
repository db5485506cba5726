/*
 * Runs the three employee reports (attendance summary, pay register, advances and loans) and turns
 * each result into a report sheet. RunAsync matches the definition's id against the catalog and
 * passes the actor and requested range to the matching guarded read operation. A guard that does
 * not execute becomes Refused with the guard's permission, a result that is not Reported becomes
 * Unavailable, and an id matching none of the three becomes NotProjected. The private builders
 * assemble columns, one row per person, a total row, tiles and notices, all labelled and formatted
 * through the supplied ReportText.
 */
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// The employee report surface: attendance summary, pay register and advances-and-loans.
/// Gated on <see cref="Feature.Staff"/>; each report runs through its guarded read operation.
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed class StaffPayReportRunner : IReportRunner
{
    /// <summary>
    /// The three operations are set once in the constructor and shared by every call, so the runner
    /// holds no per-run state.
    /// </summary>
    private readonly ViewAttendanceSummaryReportOperation attendance;
    private readonly ViewPayRegisterReportOperation payRegister;
    private readonly ViewAdvancesAndLoansReportOperation advancesAndLoans;

    /// <summary>Wires the read-only operations.</summary>
    public StaffPayReportRunner(ViewAttendanceSummaryReportOperation attendance, ViewPayRegisterReportOperation payRegister, ViewAdvancesAndLoansReportOperation advancesAndLoans)
    {
        this.attendance = attendance ?? throw new ArgumentNullException(nameof(attendance));
        this.payRegister = payRegister ?? throw new ArgumentNullException(nameof(payRegister));
        this.advancesAndLoans = advancesAndLoans ?? throw new ArgumentNullException(nameof(advancesAndLoans));
    }

    /// <inheritdoc />
    public ReportFamily Family => ReportFamily.Employee;

    /// <inheritdoc />
    public bool Projects(ReportId id) => StaffPayReportCatalog.Owns(id);

    /// <inheritdoc />
    public async Task<ReportRun> RunAsync(ReportDefinition definition, ReportRunRequest request, UserActor actor, ReportText text, CancellationToken cancellationToken)
    {
        // Only definition and actor are null-checked here.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actor);
        // All three operations receive the same request, built from the filter's range alone.
        var range = new StaffPayReportRequest(request.Filter.Range);

        // Ids are tested in sequence, and each branch returns, so at most one operation runs per
        // call.
        if (definition.Id == StaffPayReportCatalog.AttendanceSummary)
        {
            var outcome = await attendance.InvokeAsync(actor, range, cancellationToken).ConfigureAwait(false);
            // Any verdict other than Executed stops here, before the result is read, and reports
            // which permission the guard checked.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return ReportRun.Refused(outcome.Permission);
            }

            // The sheet is built only when the verdict is Reported and a value is present; any
            // other result yields the unavailable message key.
            return outcome.Result is { Verdict: StaffPayReportVerdict.Reported, Value: { } report }
                ? ReportRun.Of(Attendance(definition, report, text))
                : ReportRun.Unavailable("stf.report.unavailable.client");
        }

        if (definition.Id == StaffPayReportCatalog.PayRegister)
        {
            var outcome = await payRegister.InvokeAsync(actor, range, cancellationToken).ConfigureAwait(false);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return ReportRun.Refused(outcome.Permission);
            }

            return outcome.Result is { Verdict: StaffPayReportVerdict.Reported, Value: { } report }
                ? ReportRun.Of(Register(definition, report, text))
                : ReportRun.Unavailable("stf.report.unavailable.client");
        }

        if (definition.Id == StaffPayReportCatalog.AdvancesAndLoans)
        {
            var outcome = await advancesAndLoans.InvokeAsync(actor, range, cancellationToken).ConfigureAwait(false);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                return ReportRun.Refused(outcome.Permission);
            }

            return outcome.Result is { Verdict: StaffPayReportVerdict.Reported, Value: { } report }
                ? ReportRun.Of(Loans(definition, report, request.Filter.Range, text))
                : ReportRun.Unavailable("stf.report.unavailable.client");
        }

        // Reached for an id that none of the three branches matches, such as one Projects would
        // reject.
        return ReportRun.NotProjected();
    }

    private static ReportSheet Attendance(ReportDefinition definition, AttendanceSummaryReport report, ReportText text)
    {
        // Column order must match the cell order produced by the attendance Line overload, because
        // rows are positional.
        var columns = new List<ReportColumn>(10)
        {
            new(text.Of("stf.report.column.person"), ReportCellKind.Text),
            new(text.Of("stf.report.column.present"), ReportCellKind.Count),
            new(text.Of("stf.report.column.half-days"), ReportCellKind.Count),
            new(text.Of("stf.report.column.absent"), ReportCellKind.Count),
            new(text.Of("stf.report.column.leave"), ReportCellKind.Count),
            new(text.Of("stf.report.column.week-offs"), ReportCellKind.Count),
            new(text.Of("stf.report.column.holidays"), ReportCellKind.Count),
            new(text.Of("stf.report.column.unmarked"), ReportCellKind.Count),
            new(text.Of("stf.report.column.hours"), ReportCellKind.Quantity),
            new(text.Of("stf.report.column.minutes-late"), ReportCellKind.Count),
        };

        var rows = report.Rows
            .Select(row => Line(row.Name, row.Totals, row.MinutesLate, text))
            .ToList();

        // The total row goes through the same Line overload as the person rows, so its cells line
        // up with the columns.
        var total = Line(text.Of("stf.report.total"), report.Total, report.MinutesLate, text);
        // Absent and unmarked tiles pass upIsGood false, so a rise in those counts reads as a
        // worsening.
        var tiles = new List<ReportTile>(4)
        {
            CountTile(text.Of("stf.report.tile.people"), report.Rows.Count, text, upIsGood: true),
            CountTile(text.Of("stf.report.tile.present"), report.Total.Present, text, upIsGood: true),
            CountTile(text.Of("stf.report.tile.absent"), report.Total.Absent, text, upIsGood: false),
            CountTile(text.Of("stf.report.tile.unmarked"), report.Total.NotMarked, text, upIsGood: false),
        };

        // This sheet takes its range from the report, while the loans sheet uses the requested
        // range.
        var sheet = ReportSheets.Of(definition, report.Range, columns, rows, text, new List<string>(1) { text.Of("stf.report.notice.unmarked") });
        // The base sheet carries no totals or tiles, so they are added with a non-destructive
        // copy.
        return sheet with { Totals = total, Tiles = tiles };
    }

    private static ReportSheet Register(ReportDefinition definition, PayRegisterReport report, ReportText text)
    {
        // Eight money columns, in the order of the register Line overload's cells.
        var columns = new List<ReportColumn>(8)
        {
            new(text.Of("stf.report.column.person"), ReportCellKind.Text),
            new(text.Of("stf.report.column.earned"), ReportCellKind.Money),
            new(text.Of("stf.report.column.commission"), ReportCellKind.Money),
            new(text.Of("stf.report.column.additions"), ReportCellKind.Money),
            new(text.Of("stf.report.column.deductions"), ReportCellKind.Money),
            new(text.Of("stf.report.column.recovered"), ReportCellKind.Money),
            new(text.Of("stf.report.column.paid"), ReportCellKind.Money),
            new(text.Of("stf.report.column.balance"), ReportCellKind.Money),
        };

        var rows = report.Rows.Select(row => Line(row.Name, row.Line, text)).ToList();
        var total = Line(text.Of("stf.report.total"), report.Total, text);

        // The wages tile gains a caption with the payslip count substituted for the {count}
        // placeholder.
        var wages = MoneyTile(text.Of("stf.report.tile.wages"), report.Total.WagesBooked, text, upIsGood: false) with
        {
            Caption = Fill(text.Of("stf.report.caption.payslips"), "count", text.Formatter.Count(report.Payslips)),
        };
        var tiles = new List<ReportTile>(3)
        {
            wages,
            MoneyTile(text.Of("stf.report.tile.paid"), report.Total.Paid, text, upIsGood: false),
            MoneyTile(text.Of("stf.report.tile.owed"), report.Total.Balance, text, upIsGood: false),
        };

        // The register-basis notice always comes first, and the tie notices follow it.
        var notices = new List<string>(1) { text.Of("stf.report.notice.register-basis") };
        // The wages notice appears only when both WagesTie and LedgerWages have values; if either
        // is null, nothing is added.
        if (report.WagesTie is { } tieWages)
        {
            if (report.LedgerWages is { } ledgerWages)
            {
                // When the two figures differ, two Fill calls substitute {ledger} and {register}
                // in turn, so the notice shows both amounts.
                notices.Add(tieWages
                    ? Fill(text.Of("stf.report.notice.tie-wages"), "amount", text.Formatter.Amount(ledgerWages))
                    : Fill(Fill(text.Of("stf.report.notice.differ-wages"), "ledger", text.Formatter.Amount(ledgerWages)), "register", text.Formatter.Amount(report.Total.WagesBooked)));
            }
        }

        // The owed notice is always added, unlike the wages notice, and compares the ledger figure
        // with the register's balance total.
        notices.Add(report.OwedTies
            ? Fill(text.Of("stf.report.notice.tie-owed"), "amount", text.Formatter.Amount(report.LedgerOwed))
            : Fill(Fill(text.Of("stf.report.notice.differ-owed"), "ledger", text.Formatter.Amount(report.LedgerOwed)), "register", text.Formatter.Amount(report.Total.Balance)));

        var sheet = ReportSheets.Of(definition, report.Range, columns, rows, text, notices);
        return sheet with { Totals = total, Tiles = tiles };
    }

    /// <summary>
    /// The range comes in separately because this sheet is labelled with the requested range.
    /// </summary>
    private static ReportSheet Loans(ReportDefinition definition, AdvanceLoanReport report, ReportRange range, ReportText text)
    {
        var columns = new List<ReportColumn>(5)
        {
            new(text.Of("stf.report.column.person"), ReportCellKind.Text),
            new(text.Of("stf.report.column.advance"), ReportCellKind.Money),
            new(text.Of("stf.report.column.loan"), ReportCellKind.Money),
            new(text.Of("stf.report.column.instalment"), ReportCellKind.Money),
            new(text.Of("stf.report.column.together"), ReportCellKind.Money),
        };

        // Each person row holds advance, loan and instalment, and the Loans row builder derives
        // the combined column.
        var rows = report.Rows
            .Select(row => Loans(row.Name, row.Line.Advance, row.Line.Loan, row.Line.Instalment, text))
            .ToList();

        // The total row passes a null instalment, so its instalment cell is left empty; the
        // advance and loan totals are still summed into the combined column.
        var total = Loans(text.Of("stf.report.total"), report.Advance, report.Loan, instalment: null, text);
        // The third tile adds the advance and loan totals, for example 500 plus 1,200 giving
        // 1,700.
        var tiles = new List<ReportTile>(3)
        {
            MoneyTile(text.Of("stf.report.tile.advances"), report.Advance, text, upIsGood: false),
            MoneyTile(text.Of("stf.report.tile.loans"), report.Loan, text, upIsGood: false),
            MoneyTile(text.Of("stf.report.tile.together"), report.Advance + report.Loan, text, upIsGood: false),
        };

        // The first notice dates the balances as at the report's business date.
        var notices = new List<string>(1)
        {
            Fill(text.Of("stf.report.notice.as-at"), "date", text.Formatter.BusinessDate(report.AsAt)),
        };

        // Ties compares against the sum of ledger advances and ledger loans; when they differ,
        // both that sum and the report's combined total are shown.
        notices.Add(report.Ties
            ? Fill(text.Of("stf.report.notice.tie-loans"), "amount", text.Formatter.Amount(report.LedgerAdvances + report.LedgerLoans))
            : Fill(Fill(text.Of("stf.report.notice.differ-loans"), "ledger", text.Formatter.Amount(report.LedgerAdvances + report.LedgerLoans)), "report", text.Formatter.Amount(report.Advance + report.Loan)));

        // Notices keep their order: as-at first, then the tie or difference line.
        var sheet = ReportSheets.Of(definition, range, columns, rows, text, notices);
        return sheet with { Totals = total, Tiles = tiles };
    }

    /// <summary>
    /// Replaces one template placeholder.
    /// </summary>
    private static string Fill(string template, string name, string value)
        => (template ?? string.Empty).Replace("{" + name + "}", value ?? string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Each cell keeps the formatted text alongside the raw amount.
    /// </summary>
    private static ReportCell Amount(Money amount, ReportText text) => ReportCell.Of(text.Formatter.Amount(amount), amount);

    /// <summary>
    /// Count cells likewise keep the integer beside its formatted text.
    /// </summary>
    private static ReportCell Count(int value, ReportText text) => ReportCell.Of(text.Formatter.Count(value), value);

    /// <summary>
    /// Converts minutes to hours at one decimal place; both the formatted text and the cell value
    /// use the rounded figure.
    /// </summary>
    private static ReportCell Hours(int minutes, ReportText text)
    {
        // Banker's rounding: 90 minutes gives 1.5, 95 gives 1.5833 and so 1.6, and 3 minutes gives
        // 0.05, which rounds to the even 0.0.
        var hours = Math.Round(minutes / 60m, 1, MidpointRounding.ToEven);
        // The formatter is asked for one decimal, matching the rounding above.
        return ReportCell.Of(text.Formatter.Number(hours, 1), hours);
    }

    /// <summary>
    /// Tiles carry no previous value, so they show no comparison; the money tile's value is the
    /// amount as a decimal.
    /// </summary>
    private static ReportTile MoneyTile(string label, Money value, ReportText text, bool upIsGood)
        => new(label, text.Formatter.Amount(value), value.ToDecimal(), ReportCellKind.Money, Previous: null, upIsGood);

    /// <summary>
    /// Count tiles use the same shape with the integer as their value.
    /// </summary>
    private static ReportTile CountTile(string label, int value, ReportText text, bool upIsGood)
        => new(label, text.Formatter.Count(value), value, ReportCellKind.Count, Previous: null, upIsGood);

    /// <summary>
    /// Ten cells in the attendance column order; minutes late come in separately because they sit
    /// outside AttendanceTotals.
    /// </summary>
    internal static ReportRow Line(string label, AttendanceTotals t, int late, ReportText text)
        => new([ReportCell.Of(label), Count(t.Present, text), Count(t.HalfDays, text), Count(t.Absent, text), Count(t.PaidLeave, text), Count(t.WeekOffs, text), Count(t.Holidays, text), Count(t.NotMarked, text), Hours(t.Minutes, text), Count(late, text)]);

    /// <summary>
    /// Eight cells mapped one to one from the register line, with no amounts computed here.
    /// </summary>
    internal static ReportRow Line(string label, PayRegisterLine line, ReportText text)
        => new([ReportCell.Of(label), Amount(line.Earned, text), Amount(line.Commission, text), Amount(line.Additions, text), Amount(line.Deductions, text), Amount(line.Recovered, text), Amount(line.Paid, text), Amount(line.Balance, text)]);

    /// <summary>
    /// The last cell is always advance plus loan; a null instalment gives an empty cell rather than
    /// a zero.
    /// </summary>
    internal static ReportRow Loans(string label, Money advance, Money loan, Money? instalment, ReportText text)
        => new([
            ReportCell.Of(label),
            Amount(advance, text),
            Amount(loan, text),
            instalment is { } i ? Amount(i, text) : ReportCell.Empty,
            Amount(advance + loan, text),
        ]);
}
