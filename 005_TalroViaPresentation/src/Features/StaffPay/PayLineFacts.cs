/*
 * Turns a pay line into one immutable record of its facts, whether the line was just worked out or
 * read back from a stored payslip, so both kinds can be handled the same way. Each factory fills
 * the positional fields, then sets commission and the not-marked figures through init properties.
 * IsMonthly is derived from whether the source has a Split.
 */
namespace TalroVia.Presentation.Features.StaffPay;

using System;
using TalroVia.Core.Editions;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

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
    /// Defaults to empty rather than null, and neither factory sets it or ChangedOn, so they stay
    /// unset unless a caller supplies them.
    /// </summary>
    public string ChangedBy { get; init; } = string.Empty;

    public DateOnly? ChangedOn { get; init; }

    /// <summary>The facts of a line worked out for an estimate or a correction; a line split over a month is monthly.</summary>
    public static PayLineFacts Of(PayLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Argument order must match the positional parameters; same-typed neighbours such as
        // WorkingDays and PeriodWorkingDays would compile silently if swapped. Label and Note stay
        // empty here.
        return new PayLineFacts(line.Kind, string.Empty, string.Empty, line.From, line.To, line.Amount, line.Days,
            line.Minutes, line.WorkingDays, line.PeriodWorkingDays, line.PeriodStart, line.Salary, line.Rate,
            line.Divisor, line.Split is not null, line.Multiplier, line.WasStatus, line.NowStatus)
        {
            Commission = line.CommissionWorking,
            NotMarkedDays = line.NotMarkedDays,
            NotMarkedValue = line.NotMarkedValue,
        };
    }

    /// <summary>The facts of a line as a payslip stored it, with its own label and note.</summary>
    public static PayLineFacts Of(PayslipLineRecord line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // Mirrors the other factory, except Label and Note come from the stored record.
        return new PayLineFacts(line.Kind, line.Label, line.Note, line.From, line.To, line.Amount, line.Days,
            line.Minutes, line.WorkingDays, line.PeriodWorkingDays, line.PeriodStart, line.Salary, line.Rate,
            line.Divisor, line.Split is not null, line.Multiplier, line.WasStatus, line.NowStatus)
        {
            Commission = line.Commission,
            NotMarkedDays = line.NotMarkedDays,
            NotMarkedValue = line.NotMarkedValue,
        };
    }
}
