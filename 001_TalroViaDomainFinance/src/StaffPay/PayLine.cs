using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// One line of a staff pay statement or estimate — the fact itself, kind-specific time
/// fields (hours/Minutes/Days, WorkingDays, the adjustment axes), the Decimal value saved on a <c>pay_run_line</c>,
/// and <c>Amount</c> only where a rule defines a rounding step. The formula trail lives in the audit log,
/// not here.
/// </summary>
/// <remarks>
/// <c>Kind</c> fixes what is filled: Overtime/LeaveDeduction/LoanRepayment/... carry Days/Minutes;
/// LeaveDeduction/MonthlySalary carry WorkingDays + PeriodWorkingDays; MonthlySalary/LeaveDeduction carry
/// PeriodStart + Salary; MonthlySalary (adjusted period) carries Rate + Split + Divisor + Multiplier;
/// AdjustmentSettlement carries EarlierShares; CommissionGroup requires a <see cref="CommissionWorking"/>
/// plus <c>Kind = Commission</c>, <c>From/To</c>, and NotMarkedDays/NotMarkedValue. <c>Key</c> is always
/// <see cref="PayLineKeys"/>. <c>IsCompletion</c>/<c>WasStatus</c>/<c>NowStatus</c> record an AdjustmentSettlement
/// lift.
/// <para>
/// Record equality compares every member, the optional axes included.
/// </para>
/// </remarks>
[EditionFeature(Feature.StaffPay)]
public sealed record PayLine(
    PayLineKind Kind,
    DateOnly From,
    DateOnly To,
    Money Amount,
    Money Adjustment)
{
    /// <summary>The catalog key for <see cref="Kind"/> (<see cref="PayLineKeys" />).</summary>
    public string Key => PayLineKeys.For(Kind);

    /// <summary>Day count for day-based lines (BalanceDays/PeriodDays/Shortage).</summary>
    public decimal Days { get; init; }

    /// <summary>OT minutes for Overtime lines.</summary>
    public int Minutes { get; init; }

    /// <summary>For monthly salary with adjustment: the month's working days.</summary>
    public int WorkingDays { get; init; }

    /// <summary>For monthly salary with adjustment: the period's working days.</summary>
    public int PeriodWorkingDays { get; init; }

    /// <summary>The period start of a monthly-salary or leave-deduction line.</summary>
    public DateOnly? PeriodStart { get; init; }

    /// <summary>The salary behind a monthly-salary or leave-deduction line.</summary>
    public Money? Salary { get; init; }

    /// <summary>Monthly rate of an adjusted period.</summary>
    public decimal Rate { get; init; }

    /// <summary>Working days of an adjusted period when split by the month less its weekly holidays.</summary>
    public int Divisor { get; init; }

    /// <summary>The month's divisor on an adjusted-period line.</summary>
    public MonthDivisor? Split { get; init; }

    /// <summary><c>PayrollMultiplier</c> of an adjusted period.</summary>
    public decimal Multiplier { get; init; }

    /// <summary>The period's earlier stored shares on an adjustment-settlement line.</summary>
    public Money? EarlierShares { get; init; }

    /// <summary>An adjustment-settlement line that is a planned period's monthly completion.</summary>
    public bool IsCompletion { get; init; }

    /// <summary>The period day's previously saved attendance status.</summary>
    public DayStatus? WasStatus { get; init; }

    /// <summary>The timeline-projected attendance status a period day would convert to.</summary>
    public DayStatus? NowStatus { get; init; }

    /// <summary>The commission group's working record.</summary>
    public CommissionWorking CommissionWorking { get; init; }

    /// <summary>Commission not-marked days inside the same sale and staff pay period.</summary>
    public decimal NotMarkedDays { get; init; }

    /// <summary>The staff work-day value for <see cref="NotMarkedDays"/>.</summary>
    public Money? NotMarkedValue { get; init; }
}
