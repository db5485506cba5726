namespace TalroVia.Core.Time;

/// <summary>
/// Durable <see cref="EffectiveTime.Derive"/> for a labelled effective session: every named step
/// through <see cref="HighWaterMark.Offer"/>, with each advance flushed before returning.
///
/// <para>Must be constructed already holding the bootstrap mark. A non-advancement against that
/// persisted mark is ordinary: the mark was read from disk first. A <em>persistence failure</em>,
/// however, is a broken contract — returning as if durable would let disk trail derived time, so
/// the caller catches <see cref="System.IO.IOException"/>.</para>
/// </summary>
public sealed class EffectiveTimeRecorder
{
    /// <summary>
    /// Guards the compare-and-write of the recorded mark so two concurrent Record calls cannot
    /// persist out of order.
    /// </summary>
    private readonly System.Threading.Lock gate = new();
    private readonly TalroVia.Core.Capabilities.IClock clock;
    private readonly IHighWaterMarkStore marks;
    private HighWaterMark recorded;

    /// <summary>
    /// Interval for <see cref="Start"/> between records. Five minutes —
    /// frequent enough that an outage's loss is bounded by a noise denomination, rare enough that
    /// one boundary per instant is harmless.
    /// </summary>
    public static TimeSpan DefaultInterval => TimeSpan.FromMinutes(5);

    /// <summary>
    /// Rejects an unestablished start mark, so Offer on SessionStart never takes its
    /// establish-anything branch.
    /// </summary>
    public EffectiveTimeRecorder(TalroVia.Core.Capabilities.IClock clock, IHighWaterMarkStore marks, HighWaterMark sessionStart)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(marks);
        if (!sessionStart.IsEstablished)
        {
            throw new ArgumentException(
                "The session's high-water mark must be established before its derived time can be recorded; an unestablished mark derives to the plausibility floor or to default, and persisting either would assert a trusted instant the device never had (ADR-0021 section 3).",
                nameof(sessionStart));
        }

        this.clock = clock;
        this.marks = marks;
        SessionStart = sessionStart;
        recorded = sessionStart;
    }

    /// <summary>The mark the session bootstrapped from — the fixed conformance subtrahend, disclosed by the Z-report.</summary>
    public HighWaterMark SessionStart { get; }

    /// <summary>The most advanced mark this session has recorded.</summary>
    public HighWaterMark Recorded { get { using (gate.EnterScope()) { return recorded; } } }

    /// <summary>
    /// Derives, and if the result moves the mark later, records it. The return value distinguishes
    /// the outcomes a caller may care about:
    /// <list type="bullet">
    /// <item><description><see cref="AdvanceOutcome.Advanced"/> — the mark moved; the boundary is on disk.</description></item>
    /// <item><description><see cref="AdvanceOutcome.NotLater"/> — the clock has not moved since the last record.</description></item>
    /// </list>
    /// </summary>
    /// <exception cref="System.IO.IOException">The mark could not be flushed; the sale must stop.</exception>
    public AdvanceResult Record()
    {
        // Effective time is read before the monotonic tick; both come from the injected clock, not
        // the system clock.
        var observed = clock.Effective;
        var anchor = clock.Monotonic;

        // Offered against the fixed session start, not the latest record, so the stale-write check
        // below is what keeps disk monotone.
        var result = SessionStart.Offer(observed, anchor, TrustedTimeSource.MonotonicTick);
        // A reading at or before the session start returns without taking the lock or touching
        // storage.
        if (!result.Advanced)
        {
            return result;
        }

        using (gate.EnterScope())
        {
            // Another caller may already have recorded a later or equal instant; writing this one
            // would move the persisted mark backwards.
            if (result.Mark.Instant <= recorded.Instant)
            {
                return new AdvanceResult(AdvanceOutcome.NotLater, recorded, observed, TrustedTimeSource.MonotonicTick);
            }

            // Written before the in-memory field updates, so if Write throws, Recorded still
            // matches what is on disk.
            marks.Write(result.Mark);
            recorded = result.Mark;
        }
        // Returned outside the lock; the result reflects this call's advance, not necessarily the
        // latest one.
        return result;
    }

    /// <summary>
    /// Starts periodic <see cref="Record"/> on the host scheduler — the call that turns the
    /// standalone bootstrap+record pair into a running policy.
    /// </summary>
    public IAsyncDisposable Start(TalroVia.Core.Capabilities.IScheduler scheduler, TimeSpan? interval = null, System.Threading.CancellationToken cancellationToken = default)
    {
        // The periodic callback calls Record directly, so a persistence exception surfaces to the
        // scheduler rather than being swallowed here.
        ArgumentNullException.ThrowIfNull(scheduler);
        return scheduler.SchedulePeriodic(
            interval ?? DefaultInterval,
            _ => { Record(); return System.Threading.Tasks.Task.CompletedTask; },
            cancellationToken);
    }
}
