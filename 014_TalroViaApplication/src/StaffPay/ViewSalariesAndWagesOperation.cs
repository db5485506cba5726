using TalroVia.Application.Finance;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Salaries &amp; Wages. The money a sales team costs in a period, read
/// where it was spent: paid out on a payslip is a wage, paid out any other way is an
/// expense. Read-only - it neither writes nor holds a lock, and it never displaces a
/// closed day, because the Owner's Final PIN must never be needed just to read a
/// number. It reads two sources and changes neither:
///
/// * A paid payslip on [From, To] (StaffPay.WageLines - the same rule the Payslip's
///   Owed figure reads, so the two can never disagree about what was paid).
/// * A hand-typed open Expense on Date, with its Expense Type English-named "Salary".
///
/// "Not on a payslip yet" is not a read: it is the live arithmetic of today's STAFF
/// tab. Surface it beside these totals - it is what sits unpaid right now - but it
/// belongs to no window and is not added in.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class ViewSalariesAndWagesOperation(
	IStaffPayMoneyReader money, ViewPayListOperation list, StaffPayServices services,
	IAuditWriter audit, Guid branchUid, Func<Guid?> registerUid,
	BranchRoleSource? branchRole = null)
	: PayReadOperation<SalariesAndWagesRequest, SalariesAndWages>(audit, branchUid, registerUid, branchRole)
{
	/// <summary>
	/// Applies to each detail list separately, so the page can hold up to twice this many rows.
	/// </summary>
	public const int RowLimit = 200;

	private readonly IStaffPayMoneyReader money = money ?? throw new ArgumentNullException(nameof(money));
	private readonly ViewPayListOperation list = list ?? throw new ArgumentNullException(nameof(list));
	private readonly StaffPayServices services = services ?? throw new ArgumentNullException(nameof(services));

	protected override PermissionKey RequiredPermission => Permissions.PayView;
	protected override PermissionKey? AlsoRequiredPermission => Permissions.ReportViewProfit;
	protected override OriginationClass Originates => OriginationClass.None;
	protected override bool BlockedWhileLocked => true;
	// A refusal the lock gate writes must name the feature the user asked for.
	protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

	protected override async Task<PayView<SalariesAndWages>> ReadAsync(
		UserActor actor, SalariesAndWagesRequest request, CancellationToken cancellationToken)
	{
		DateOnly from = request.Range.From;
		DateOnly to = request.Range.To;
		// A caller without Expense.View still reads wages; the hand-typed Other figure is
		// hidden, exactly as the month's expense report does for the same caller.
		bool mayReadExpenses = actor.Permissions.Has(Permissions.ExpenseView);

		// Both totals are consulted regardless: the aggregates carry no truncation, so the
		// cost of an unopened total is the same single query as a capped page, while the
		// saving a capped caller wants lives in the DETAIL lists below - which read nothing
		// once a cap has been reached.
		WageTotals totals = money.Totals(from, to);

		List<WageRow> rows = [];
		foreach (WageLine line in money.WageLines(from, to, RowLimit))
		{
			rows.Add(new WageRow(
				line.Kind == WageLineKind.Payslip ? WageRowKind.Payslip : WageRowKind.HandTyped,
				line.DocumentNumber, line.StaffName, line.From, line.To, line.At, line.ByName,
				line.Amount, line.PayslipUid));
		}
		int wageCount = rows.Count;
		// Skipping this read leaves only wage rows, matching the null Other total passed on below.
		if (mayReadExpenses)
		{
			foreach (HandTypedSalary salary in money.HandTypedSalaries(from, to, RowLimit))
			{
				// The entry's own note, or else its payee, is what is shown.
				string name = salary.Note.Length > 0 ? salary.Note : salary.Payee;
				rows.Add(new WageRow(
					WageRowKind.HandTyped, salary.DocumentNumber, name,
					From: null, To: null, salary.At, salary.ByName, salary.Amount));
			}
		}

		// Newest first, with ordinal document number breaking ties, so rows sharing a timestamp
		// keep a stable order whatever the culture.
		List<WageRow> ordered = rows
			.OrderByDescending(row => row.At)
			.ThenBy(row => row.DocumentNumber, StringComparer.Ordinal)
			.ToList();

		// "Not on a payslip yet" is the live STAFF tab, read at today for the rows
		// possible up to today. The window may extend past today, but a pay nobody has
		// owed yet is not on this page - so the as-of is the earlier of the two.
		DateOnly today = services.Today();
		// Capping at today means a window ending in the future reads the tab as it stands now,
		// e.g. To 30 June with today 12 June reads at 12 June.
		DateOnly asOf = to < today ? to : today;
		Money? notYet = null;
		Money? advances = null;
		GuardedOutcome<PayView<PayList>> live = await list.InvokeAsync(
			actor, new PayListRequest(asOf), cancellationToken).ConfigureAwait(false);
		// If the pay list is refused or not read, both live figures stay null rather than zero, so
		// the page can tell "unknown" from "nothing owed".
		if (live.Verdict == GuardVerdict.Executed
			&& live.Result is { Verdict: PayReadVerdict.Read, Value: { } pay })
		{
			// Summing starts in the payslip total's currency, so a run with no eligible rows still
			// yields a zero in the report's currency.
			Money accrued = Money.Zero(totals.FromPayslips.Currency);
			// Rows carrying a refusal are left out, so staff the caller may not see add nothing to
			// the unpaid total.
			foreach (PayListRow each in pay.Rows.Where(each => !each.Refusal.HasValue))
			{
				accrued += each.EarnedSince;
			}
			notYet = accrued;
			advances = pay.Totals.Advance;
		}

		SalariesAndWages value = new(
			request.Range, ordered, totals.FromPayslips,
			mayReadExpenses ? totals.HandTyped : null,
			totals.Payslips, notYet, advances,
			Truncated: wageCount >= RowLimit || rows.Count - wageCount >= RowLimit);
		return new PayView<SalariesAndWages>(PayReadVerdict.Read, value);
	}
}
