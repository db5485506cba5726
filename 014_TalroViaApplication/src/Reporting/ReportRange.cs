namespace TalroVia.Application.Reporting;

/// <summary>
/// A date range as a report sees one: both ends inclusive, both calendar
/// dates, both in the bucket timezone.
/// </summary>
/// <remarks>
/// A range is never derived from a count of buckets — <i>always</i> asks for
/// bucket keys, never a count, and a range defined as "the
/// last N days" by multiplying rather than by the real calendar is exactly
/// what produces gaps and doubles when an event lands just inside or just
/// outside a bucket boundary. Every range here is therefore two real
/// <see cref="DateOnly"/> values, and <see cref="Days"/> is a length
/// <i>within</i> the range, not a stride.
/// </remarks>
public readonly record struct ReportRange(DateOnly From, DateOnly To)
{
    /// <summary>
    /// Whether the range is empty. A range built backwards is empty rather
    /// than being repaired, so a caller that got an end wrong finds out.
    /// </summary>
    public bool IsEmpty => From > To;

    /// <summary>
    /// The length of the range in days, counting both ends. An empty range
    /// is zero days.
    /// </summary>
    public int Days => IsEmpty ? 0 : To.DayNumber - From.DayNumber + 1;

    /// <summary>
    /// Resolves a preset against <paramref name="today"/>.
    /// </summary>
    /// <param name="preset">The preset to resolve.</param>
    /// <param name="today">
    /// The bucket-timezone calendar date the preset is anchored to. It is
    /// always supplied, never read from a clock here, so the same preset on
    /// the same day resolves to the same range on every terminal.
    /// </param>
    /// <param name="firstDayOfWeek">
    /// Which weekday opens a week, for the two week presets.
    /// </param>
    public static ReportRange Of(ReportPreset preset, DateOnly today, DayOfWeek firstDayOfWeek) => preset switch
    {
        ReportPreset.Today => new ReportRange(today, today),
        ReportPreset.Yesterday => new ReportRange(today.AddDays(-1), today.AddDays(-1)),
        ReportPreset.ThisWeek => new ReportRange(StartOfWeek(today, firstDayOfWeek), today),
        ReportPreset.ThisMonth => new ReportRange(new DateOnly(today.Year, today.Month, 1), today),
        ReportPreset.Last7Days => new ReportRange(today.AddDays(-6), today),
        ReportPreset.Last30Days => new ReportRange(today.AddDays(-29), today),
        ReportPreset.PreviousMonth => PreviousMonthOf(today),
        ReportPreset.LastWeek => LastWeekOf(today, firstDayOfWeek),
        ReportPreset.ThisQuarter => new ReportRange(StartOfQuarter(today), today),
        ReportPreset.ThisYear => new ReportRange(new DateOnly(today.Year, 1, 1), today),
        ReportPreset.LastYear => new ReportRange(
            new DateOnly(today.Year - 1, 1, 1), new DateOnly(today.Year - 1, 12, 31)),
        _ => new ReportRange(today, today),
    };

    private static ReportRange PreviousMonthOf(DateOnly today)
    {
        // Building the first of the month directly avoids AddMonths, which would clamp a day such
        // as the 31st.
        var firstOfThisMonth = new DateOnly(today.Year, today.Month, 1);
        // Stepping back one day from the first of this month lands on the last day of the previous
        // month, which handles month lengths, leap Februaries and January rolling back into
        // December of the prior year.
        var lastOfPrevious = firstOfThisMonth.AddDays(-1);
        return new ReportRange(new DateOnly(lastOfPrevious.Year, lastOfPrevious.Month, 1), lastOfPrevious);
    }

    private static ReportRange LastWeekOf(DateOnly today, DayOfWeek firstDayOfWeek)
    {
        // The seven days ending on the last complete calendar week's final
        // day — a whole prior week however today lands in this one.
        var start = StartOfWeek(today, firstDayOfWeek);
        // The prior week is the seven days before this week's opening day, so it ends the day
        // before start. Example: start Monday 10th gives Monday 3rd through Sunday 9th.
        return new ReportRange(start.AddDays(-7), start.AddDays(-1));
    }

    private static DateOnly StartOfQuarter(DateOnly today)
    {
        // Integer division maps months 1-3, 4-6, 7-9 and 10-12 to quarter index 0-3, and times 3
        // plus 1 gives that quarter's opening month. Example: August (8) gives (7 / 3) * 3 + 1 =
        // 7, so July 1.
        var firstMonth = ((today.Month - 1) / 3) * 3 + 1;
        return new DateOnly(today.Year, firstMonth, 1);
    }

    /// <summary>
    /// The first day of the week containing <paramref name="today"/>, where
    /// a week opens on <paramref name="firstDayOfWeek"/> — which for Thailand
    /// is usually Monday, but is a configured value and not assumed.
    /// </summary>
    private static DateOnly StartOfWeek(DateOnly today, DayOfWeek firstDayOfWeek)
    {
        // Adding 7 before the modulo keeps the offset in 0..6 when today's weekday number is below
        // the first day's, since C# % keeps the sign of the left operand. Example: today Sunday
        // (0), week opening Monday (1) gives (0 - 1 + 7) % 7 = 6 days back.
        var back = ((int)today.DayOfWeek - (int)firstDayOfWeek + 7) % 7;
        return today.AddDays(-back);
    }
}
