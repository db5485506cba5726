namespace TalroVia.Presentation.Features.StaffPay;

using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

/// <summary>
/// Immutable facts for one pay ledger line, used to label and value it; Kind, Salary, statuses and
/// period start are nullable, so consumers must handle their absence.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayLineFacts(
    PayLineKind? Kind,
    string Label,
    string Note,
    DateOnly From,
    DateOnly To,
    Money Amount,
    decimal Days,
    int Minutes,
    int WorkingDays,
    int PeriodWorkingDays,
    DateOnly? PeriodStart,
    Money? Salary,
    decimal Rate,
    int Divisor,
    bool IsMonthly,
    decimal Multiplier,
    DayStatus? WasStatus,
    DayStatus? NowStatus)
{
    public CommissionWorking? Commission { get; init; }

    public decimal NotMarkedDays { get; init; }

    public Money? NotMarkedValue { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so a line with no recorded change still has a usable
    /// value.
    /// </summary>
    public string ChangedBy { get; init; } = string.Empty;

    public DateOnly? ChangedOn { get; init; }
}
