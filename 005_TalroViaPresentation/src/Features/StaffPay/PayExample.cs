using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The first absent day, for someone paid by the day or by the hour, told as money. Null when none.</summary>
[EditionFeature(Feature.HR)]
public static class PayExample
{
    /// <summary>
    /// Builds a one-month sample: the first working days of the month are marked absent, in order,
    /// until absentDays is used up; the rest are present.
    /// </summary>
    public static AbsentDayExample? AbsentDays(PayBasisKind kind, Money salary, PayRules rules, IReadOnlyList<DayOfWeek> weeklyOff, int year, int month, int absentDays)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(weeklyOff);
        // Monthly or other pay bases have no per-day example, and fewer than one absent day gives
        // nothing to show.
        if (kind is not (PayBasisKind.Daily or PayBasisKind.Hourly) || absentDays < 1) return null;
        var first = new DateOnly(year, month, 1);
        var last = new DateOnly(year, month, DateTime.DaysInMonth(year, month));
        // The basis starts a year before the month so it is surely in force for every day being
        // calculated.
        var profile = new PersonPayProfile([new PayBasis(first.AddYears(-1), kind, salary)], weeklyOff);
        var facts = new List<DayFact>(last.Day);
        for (var day = first; day <= last; day = day.AddDays(1))
        {
            // Weekly days off are never counted as absent, so absences skip them; e.g. 3 absent
            // days from a Saturday with Sunday off land on Saturday, Monday and Tuesday.
            if (weeklyOff.Contains(day.DayOfWeek)) facts.Add(new DayFact(day, IsWeekOff: true));
            else if (absentDays > 0) { absentDays--; facts.Add(new DayFact(day, DayStatus.Absent)); }
            else facts.Add(new DayFact(day, DayStatus.Present));
        }
        // Only the first absent-day line is read; null when the calculator produces none.
        var line = PayCalculator.Calculate(profile, rules, first, last, facts).Lines.FirstOrDefault(each => each.Kind == PayLineKind.AbsentDay);
        // The line's amount is a deduction, so it is negated to show what is taken off as a
        // positive figure.
        return line is null ? null : new AbsentDayExample(line.Rate, line.Divisor, line.Split, -line.Amount);
    }

    /// <summary>How the page shows a rate to at least two decimals, even when the profile shows fewer.</summary>
    public static string RateText(decimal rate, Currency currency, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(formatter);
        // The rate is rounded half away from zero to two places, and the display keeps at least
        // two decimals, so 12.345 shows as 12.35 even under a whole-number profile.
        return new ValueFormatter(formatter.Profile with { DisplayDecimals = Math.Max(2, formatter.Profile.DisplayDecimals) }, formatter.TimeZone).Amount(Money.FromDecimal(decimal.Round(rate, 2, MidpointRounding.AwayFromZero), currency));
    }
}

/// <summary>What one absence takes off someone paid by the day or hour: the rate, its divisor, any month split, and the amount.</summary>
[EditionFeature(Feature.HR)]
public sealed record AbsentDayExample(decimal Rate, int Divisor, MonthDivisor? Split, Money Off);
