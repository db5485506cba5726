namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The pacing the retrying adapter uses, taken as one thing rather than three numbers passed in
/// the same order everywhere.
/// </summary>
/// <remarks>
/// <para>
/// When a call fails the next attempt does not wait the same as the last one — it waits a little
/// longer, up to a ceiling.
/// </para>
/// </remarks>
public sealed class RetrySchedule
{
    private RetrySchedule(TimeSpan first, TimeSpan ceiling, int escalateAfter)
    {
        First = first;
        Ceiling = ceiling;
        EscalateAfter = escalateAfter;
    }

    public TimeSpan First { get; }

    public TimeSpan Ceiling { get; }

    /// <summary>The failure count after which the failures escalate — zero means never.</summary>
    public int EscalateAfter { get; }

    /// <summary>A steady pace, for the things that keep one interval all the way through.</summary>
    public static RetrySchedule Steady(TimeSpan every)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(every, TimeSpan.Zero);
        // The ceiling equals the first interval, so DelayAfter never doubles and every failure
        // waits the same.
        return new RetrySchedule(every, every, 0);
    }

    /// <summary>
    /// A pace that starts short and backs off to the ceiling, and escalates once
    /// <paramref name="escalateAfter"/> calls in a row have failed.
    /// </summary>
    public static RetrySchedule Backoff(TimeSpan first, TimeSpan ceiling, int escalateAfter = 0)
    {
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(first, TimeSpan.Zero);
        ArgumentOutOfRangeException.ThrowIfLessThan(ceiling, first);
        ArgumentOutOfRangeException.ThrowIfNegative(escalateAfter);
        return new RetrySchedule(first, ceiling, escalateAfter);
    }

    /// <summary>How long to wait after this many consecutive failures.</summary>
    public TimeSpan DelayAfter(int failures)
    {
        // Failures are counted from one. The first failure waits First.
        ArgumentOutOfRangeException.ThrowIfLessThan(failures, 1);

        var delay = First;
        // Doubling stops once the ceiling is reached, so a large failure count never grows the
        // delay toward overflow. With 1s and a 10s ceiling, failures 1 to 5 wait 1s, 2s, 4s, 8s
        // and 10s.
        for (var i = 1; i < failures && delay < Ceiling; i++)
        {
            delay += delay;
        }

        // The last doubling can overshoot the ceiling, as 8s to 16s does, so the result is clamped
        // here.
        return delay < Ceiling ? delay : Ceiling;
    }

    /// <summary>
    /// Zero never escalates, however many failures there are.
    /// </summary>
    public bool Escalates(int failures) => EscalateAfter > 0 && failures >= EscalateAfter;
}
