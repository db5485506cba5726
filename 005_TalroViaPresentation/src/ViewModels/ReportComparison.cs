using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// <para>The comparison span and the change shown on a report's tiles.</para>
/// </summary>
[EditionFeature(Feature.ReportsDashboard)]
public static class ReportComparison
{
    /// <summary>
    /// The span a report is compared against: the same preset's span one week, month,
    /// quarter or year earlier, or otherwise the span as long as <paramref name="range"/>
    /// that ends the day before it begins.
    /// </summary>
    public static ReportRange PreviousRange(ReportRange range, ReportPreset? preset)
    {
        // A null preset, or one not listed, falls to the default and is compared against the span
        // of equal length just before it.
        switch (preset)
        {
            case ReportPreset.ThisWeek:
            case ReportPreset.LastWeek:
                // Whole weeks shift by seven days, so the earlier span keeps the same weekdays.
                return new ReportRange(range.From.AddDays(-7), range.To.AddDays(-7));

            case ReportPreset.ThisMonth:
            case ReportPreset.PreviousMonth:
                {
                    // A whole month is set against the whole month before it.
                    var wholeMonth = preset is ReportPreset.PreviousMonth;

                    // The start shifts back one month as it stands; only the end may be pushed out
                    // to the month's last day.
                    return new ReportRange(
                        range.From.AddMonths(-1),
                        EndOfShift(range.To, months: -1, wholeMonth: wholeMonth));
                }

            case ReportPreset.ThisQuarter:
                // A quarter is compared against the same days three months earlier; the end is not
                // widened to a month's end here.
                return new ReportRange(range.From.AddMonths(-3), range.To.AddMonths(-3));

            case ReportPreset.ThisYear:
            case ReportPreset.LastYear:
                // AddYears moves 29 February to 28 February in a year that is not a leap year.
                return new ReportRange(range.From.AddYears(-1), range.To.AddYears(-1));

            default:
                // 14 March to 20 March is seven days; the seven days before it are 7 to 13
                // March.
                var days = Math.Max(1, range.Days);

                // The earlier span always ends the day before this one begins, whatever its
                // length.
                return new ReportRange(range.From.AddDays(-days), range.From.AddDays(-1));
        }
    }

    /// <summary>The increase, decrease or hold the tile's change shows, or <see langword="null"/> when it has no change.</summary>
    public static StatDeltaDirection? Direction(ReportTile tile)
        => tile.Change switch
        {
            > 0m => StatDeltaDirection.Up,
            < 0m => StatDeltaDirection.Down,
            var change when change.HasValue => StatDeltaDirection.Flat,
            _ => null
        };

    /// <summary>
    /// The absolute change set against the prior period, unsigned, or <see langword="null"/>
    /// when there is no change or nothing to set it against.
    /// </summary>
    public static decimal? Fraction(ReportTile tile)
        => tile.Change is { } change
           && tile.Previous is { } previous
           && previous != 0m
            ? Math.Abs(change / previous)
            : null;

    /// <summary>
    /// Shifts the end by a number of months; for a whole month it lands on that month's last day.
    /// With 30 April and wholeMonth set, one month back gives 31 March rather than the 30 March
    /// AddMonths would give.
    /// </summary>
    private static DateOnly EndOfShift(DateOnly to, int months, bool wholeMonth)
    {
        var landed = to.AddMonths(months);

        return wholeMonth
            ? new DateOnly(landed.Year, landed.Month, DateTime.DaysInMonth(landed.Year, landed.Month))
            : landed;
    }
}
