namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The value axis of a dashboard chart: a "nice" step (1, 2 or 5 times a power of ten) that splits the data's
/// span into about four intervals, the rounded ends that step gives, and the ticks between them.
/// </summary>
internal static class ChartScale
{
    /// <summary>About this many intervals between the axis ends.</summary>
    private const int TargetIntervals = 4;

    /// <summary>A zero-based axis for values up to <paramref name="highest"/>: the step and the rounded top.</summary>
    public static (double Interval, double Top) Nice(double highest)
    {
        var interval = Step(Math.Max(highest, 0d));
        var top = Math.Ceiling(Math.Max(highest, 0d) / interval) * interval;
        return (interval, top <= 0d ? interval : top);
    }

    /// <summary>
    /// An axis spanning <paramref name="lowest"/> to <paramref name="highest"/>: the step, the rounded top, and a
    /// bottom that is zero unless the data goes below it.
    /// </summary>
    public static (double Interval, double Upper, double Bottom) Range(double highest, double lowest)
    {
        var top = Math.Max(highest, 0d);
        var floor = Math.Min(lowest, 0d);
        var interval = Step(top - floor);
        var upper = Math.Ceiling(top / interval) * interval;
        var bottom = floor < 0d ? Math.Floor(floor / interval) * interval : 0d;
        return (interval, upper <= 0d && bottom == 0d ? interval : upper, bottom);
    }

    /// <summary>The ticks from zero to <paramref name="top"/>, one per interval.</summary>
    public static IEnumerable<double> Ticks(double interval, double top) => Ticks(interval, 0d, top);

    /// <summary>The ticks from <paramref name="bottom"/> to <paramref name="upper"/>, one per interval.</summary>
    public static IEnumerable<double> Ticks(double interval, double bottom, double upper)
    {
        if (interval <= 0d) yield break;
        var count = (int)Math.Round((upper - bottom) / interval);
        for (var index = 0; index <= count; index++)
        {
            // Computed from the index rather than summed, so no rounding drift creeps into later ticks.
            yield return bottom + index * interval;
        }
    }

    /// <summary>The 1-2-5 step that splits <paramref name="span"/> into about four intervals; 1 for an empty span.</summary>
    private static double Step(double span)
    {
        if (span <= 0d || double.IsNaN(span) || double.IsInfinity(span)) return 1d;
        var raw = span / TargetIntervals;
        var magnitude = Math.Pow(10d, Math.Floor(Math.Log10(raw)));
        var fraction = raw / magnitude;
        var nice = fraction <= 1d ? 1d : fraction <= 2d ? 2d : fraction <= 5d ? 5d : 10d;
        return nice * magnitude;
    }
}
