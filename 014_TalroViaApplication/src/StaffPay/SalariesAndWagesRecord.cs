using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.StaffPay;

/// <summary>
/// Amount is in the report's Money; PayslipUid stays empty for hand-typed rows.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record WageRow(
	WageRowKind Kind, string DocumentNumber, string Name,
	DateOnly? From, DateOnly? To, DateTimeOffset At, string ByName,
	Money Amount, Guid PayslipUid = default);

/// <summary>
/// HandTyped is null when the caller may not read expenses, which differs from a zero total.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record SalariesAndWages(
	ReportRange Range, IReadOnlyList<WageRow> Rows,
	Money FromPayslips, Money? HandTyped,
	int Payslips, Money? NotOnPayslipYet, Money? AdvancesHeld, bool Truncated)
{
	/// <summary>Wages + Other: the figure the owner can put on the page.</summary>
	public Money Total => HandTyped.HasValue ? FromPayslips + HandTyped.GetValueOrDefault() : FromPayslips;

	/// <summary>Hidden entirely while zero, so a store that never types a salary is not shown one.</summary>
	public bool HasHandTyped => HandTyped.HasValue && !HandTyped.Value.IsZero;
}
