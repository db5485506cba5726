using System;
using System.Linq;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Application.StaffPay;

/// <summary>One settled row of a payslip.</summary>
/// <param name="NotMarkedDays">Worked days that were never marked, kept apart from
/// <paramref name="Days"/>. Defaults to 0.</param>
/// <param name="NotMarkedValue">The money of those same days, kept apart from
/// <paramref name="Amount"/>.</param>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayslipLineRecord(int Sequence,
    PayslipLineOrigin Origin,
    PayLineKind? Kind,
    string Label,
    string Note,
    DateOnly From,
    DateOnly To,
    Money Amount,
    Money Adjustment,
    decimal Days,
    int Minutes,
    int WorkingDays,
    int PeriodWorkingDays,
    DateOnly? PeriodStart,
    Money? Salary,
    decimal Rate,
    int Divisor,
    MonthDivisor? Split,
    decimal Multiplier,
    Money? EarlierShares,
    bool IsCompletion,
    DayStatus? WasStatus,
    DayStatus? NowStatus,
    CommissionWorking? Commission = null,
    decimal NotMarkedDays = 0m,
    Money? NotMarkedValue = null)
{
    /// <summary>The lookup key of the line's kind, or null when it has no kind.</summary>
    public string? Key => Kind is { } kind ? PayLineKeys.For(kind) : null;
}

/// <summary>One calendar day as the redo table carries it. The fact is the one
/// the breakdown was figured from — for a corrected day that is the correction.</summary>
[EditionFeature(Feature.StaffPayroll)]
public sealed record PayslipDayRecord(DateOnly Day, bool Corrected, DayFact Fact);
