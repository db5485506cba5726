namespace TalroVia.Core.Numbering;

/// <summary>
/// The one series and period a gap scan and its report are about, and the step numbers advance by
/// in it, so the scan and the report always describe the same numbers.
/// </summary>
public sealed record NumberingGapQuery
{
    private NumberingGapQuery(NumberingSeriesKey key, NumberingPeriod period, long step)
    {
        Key = key;
        Period = period;
        Step = step;
    }

    /// <summary>The series scanned.</summary>
    public NumberingSeriesKey Key { get; }

    /// <summary>The period scanned.</summary>
    public NumberingPeriod Period { get; }

    /// <summary>The series' increment: two numbers in a row differ by this.</summary>
    public long Step { get; }

    /// <summary>The query for one period of a series.</summary>
    /// <exception cref="ArgumentNullException">An argument is <see langword="null"/>.</exception>
    public static NumberingGapQuery For(NumberingSeries series, NumberingPeriod period)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(period);
        return new NumberingGapQuery(series.Key, period, series.Increment);
    }
}
