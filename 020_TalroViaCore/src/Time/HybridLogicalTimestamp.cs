namespace TalroVia.Core.Time;

/// <summary>
/// A totally ordered order position: a clock instant plus a counter for breaking ties.
/// </summary>
/// <remarks>
/// The instant rides along because LWW and conflict review want one ("who changed this, and when")
/// — it leads the ordering, and the counter breaks ties where the instant repeats. No wall
/// reading appears here through
/// <see cref="TalroVia.Core.Capabilities.IClock"/>; an instant is always taken from the clock
/// <i>through</i> the hybrid logical clock, which is what couples it to the high-water mark and
/// keeps ordering and point-in-time state reads on one notion of time.
/// </remarks>
public readonly record struct HybridLogicalTimestamp(long Micros, int Counter) : IComparable<HybridLogicalTimestamp>
{
    /// <summary>The earliest stamp; nothing precedes it.</summary>
    public static HybridLogicalTimestamp Zero => new(0, 0);

    /// <inheritdoc/>
    public int CompareTo(HybridLogicalTimestamp other)
    {
        // The instant decides first. The counter only matters when the micros are equal, so (5, 9)
        // sorts before (6, 0).
        var byMicros = Micros.CompareTo(other.Micros);
        return byMicros != 0 ? byMicros : Counter.CompareTo(other.Counter);
    }

    public static bool operator <(HybridLogicalTimestamp left, HybridLogicalTimestamp right) => left.CompareTo(right) < 0;

    public static bool operator <=(HybridLogicalTimestamp left, HybridLogicalTimestamp right) => left.CompareTo(right) <= 0;

    public static bool operator >(HybridLogicalTimestamp left, HybridLogicalTimestamp right) => left.CompareTo(right) > 0;

    public static bool operator >=(HybridLogicalTimestamp left, HybridLogicalTimestamp right) => left.CompareTo(right) >= 0;
}

/// <summary>What a received stamp asked for, against what the clock would accept.</summary>
public readonly record struct HybridClockReceipt(
    HybridLogicalTimestamp Reading,
    long OfferedMicros,
    long AcceptedMicros)
{
    /// <summary>Whether a sender's claim on the clock was clamped.</summary>
    public bool WasClamped => AcceptedMicros < OfferedMicros;

    /// <summary>How far the clock would have been pushed, in microseconds.</summary>
    public long ExcessMicros => WasClamped ? OfferedMicros - AcceptedMicros : 0;
}

/// <summary>
/// A hybrid logical clock held against the wall through <see cref="TalroVia.Core.Capabilities.IClock"/>.
/// </summary>
/// <remarks>
/// Physical time and a logical counter jointly define the order, so two readings on one device can
/// never come back equal or out of order, and a stamp received from another device can push the
/// order forward but never the wall. The bound is the point: ignorance of the other device's wall
/// clock must cost ordering correctness and nothing more, so a claim further in the future than
/// <see cref="RemoteCeilingMicros"/> allows is clamped rather than honoured.
///
/// This stays a local clock rather than becoming a transaction allocator: it orders one device's
/// own stamps and bounds the influence of other devices' wall clocks. Keeping that narrow is what
/// lets it remain ready to front a central sequencer later.
/// </remarks>
public sealed class HybridLogicalClock
{
    /// <summary>
    /// The clock is only ever read through its effective instant; see PhysicalMicros.
    /// </summary>
    private readonly TalroVia.Core.Capabilities.IClock clock;
    private readonly long skewCeilingMicros;
    /// <summary>
    /// Every read and write of micros and counter happens under this lock. Together the two fields
    /// form one stamp and must never be seen half-updated.
    /// </summary>
    private readonly object gate = new();

    private long micros;
    private int counter;

    /// <summary>
    /// A clock that accepts remote claims within the default plausibility ceiling.
    /// </summary>
    public HybridLogicalClock(TalroVia.Core.Capabilities.IClock clock)
        : this(clock, ClockPlausibilityPolicy.ProvisionalDefault)
    {
    }

    /// <summary>
    /// A clock whose remote acceptance is bounded by <see cref="ClockPlausibilityPolicy.MaximumRemoteStampSkew"/>.
    /// </summary>
    public HybridLogicalClock(TalroVia.Core.Capabilities.IClock clock, ClockPlausibilityPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(policy);

        this.clock = clock;
        // Truncated to whole microseconds. A skew of 1.5 µs becomes a ceiling of 1 µs.
        skewCeilingMicros = (long)policy.MaximumRemoteStampSkew.TotalMicroseconds;
    }

    /// <summary>
    /// How far ahead of the wall a received stamp may pull ordering.
    /// </summary>
    public TimeSpan MaximumRemoteSkew => TimeSpan.FromMicroseconds(skewCeilingMicros);

    /// <summary>
    /// The highest physical time a received stamp is allowed to establish right now.
    /// </summary>
    public long RemoteCeilingMicros
    {
        get
        {
            lock (gate)
            {
                // Taken under the lock only so that it reads the same physical instant a
                // concurrent Receive would use.
                return Ceiling(PhysicalMicros());
            }
        }
    }

    /// <summary>
    /// The latest stamp issued or absorbed. It may be ahead of the wall, which is the point: it is
    /// what keeps ordering correct across a clock that has been corrected to earlier.
    /// </summary>
    public HybridLogicalTimestamp Current
    {
        get
        {
            lock (gate)
            {
                return new HybridLogicalTimestamp(micros, counter);
            }
        }
    }

    /// <summary>
    /// Issues the next stamp for a new event or document version from this device. Strictly
    /// greater than every stamp this clock has issued or absorbed.
    /// </summary>
    public HybridLogicalTimestamp Tick()
    {
        lock (gate)
        {
            // long.MinValue makes the remote branch of Advance never match. Tick then moves
            // forward from the local state and the wall clock alone.
            return Advance(PhysicalMicros(), remoteMicros: long.MinValue, remoteCounter: 0);
        }
    }

    /// <summary>
    /// Absorbs a stamp received from another device and returns the reading this device now holds.
    /// </summary>
    public HybridLogicalTimestamp Observe(HybridLogicalTimestamp received)
        => Observe(received.Micros, received.Counter);

    /// <summary>
    /// Absorbs a received stamp, reporting what the clock was offered and what it accepted.
    /// </summary>
    /// <remarks>
    /// Callers that must not let untrusted remote claims move the local clock far should branch on
    /// <see cref="HybridClockReceipt.WasClamped"/> and refuse the document rather than treating the
    /// reading as honest: a device claiming the far future must leave evidence instead of winning
    /// last-writer-wins by accident.
    /// </remarks>
    public HybridClockReceipt Receive(HybridLogicalTimestamp received)
        => Receive(received.Micros, received.Counter);

    /// <summary>Absorbs a received stamp, reporting what was offered against what was accepted.</summary>
    public HybridClockReceipt Receive(long remoteMicros, int remoteCounter)
    {
        // Only the counter is validated. A negative or enormous remoteMicros is allowed through,
        // and the ceiling below bounds the large ones.
        ArgumentOutOfRangeException.ThrowIfNegative(remoteCounter);

        lock (gate)
        {
            var physical = PhysicalMicros();
            // Example: with a wall of 1,000,000 µs and a ceiling of 60,000,000 µs, an offer of
            // 90,000,000 is accepted as 61,000,000.
            var acceptedMicros = Math.Min(remoteMicros, Ceiling(physical));

            // A clamped stamp brings no logical authority with it either: taking its counter would
            // let a fast remote clock drag this device's ordering as well as its reading.
            var reading = Advance(physical, acceptedMicros,
                acceptedMicros < remoteMicros ? 0 : remoteCounter);

            // The receipt keeps the original offer, so WasClamped and ExcessMicros can report how
            // far the sender overreached.
            return new HybridClockReceipt(reading, remoteMicros, acceptedMicros);
        }
    }

    /// <summary>Absorbs a received stamp and returns the reading this device now holds.</summary>
    public HybridLogicalTimestamp Observe(long remoteMicros, int remoteCounter)
        => Receive(remoteMicros, remoteCounter).Reading;

    /// <summary>
    /// Saturates instead of overflowing. A wall near long.MaxValue plus the skew would otherwise
    /// wrap negative and clamp every remote stamp to the far past.
    /// </summary>
    private long Ceiling(long physical) => skewCeilingMicros <= long.MaxValue - physical
        ? physical + skewCeilingMicros
        : long.MaxValue;

    private HybridLogicalTimestamp Advance(long physical, long remoteMicros, int remoteCounter)
    {
        var priorMicros = micros;

        // The new instant never falls below either the prior stamp or the accepted remote one.
        // This is what keeps readings non-decreasing even when the wall steps back.
        var next = Math.Max(priorMicros, Math.Max(remoteMicros, physical));

        int nextCounter;

        // Strictly ahead of both: the instant came from the wall clock, so no earlier counter can
        // collide with it.
        if (next > priorMicros && next > remoteMicros)
        {
            // Physical time moved forward past everything seen, so a fresh tick at zero is strictly
            // later.
            nextCounter = 0;
        }
        else if (next == priorMicros && next == remoteMicros)
        {
            // The instant ties both the local and the remote stamp, so the counter must exceed
            // both. For example, local (7, 3) and remote (7, 5) give (7, 6).
            nextCounter = Bump(ref next, Math.Max(counter, remoteCounter));
        }
        else if (next == remoteMicros)
        {
            // Only the remote stamp holds this instant. It is ahead of the prior local one, so
            // only the remote counter has to be beaten.
            nextCounter = Bump(ref next, remoteCounter);
        }
        else
        {
            // The instant is the prior local one, because the wall and the remote both lag.
            // Bumping the local counter keeps the result strictly after the last stamp.
            nextCounter = Bump(ref next, counter);
        }

        // Both fields are written together, after Bump may have carried into the instant.
        micros = next;
        counter = nextCounter;

        return new HybridLogicalTimestamp(micros, counter);
    }

    private static int Bump(ref long micros, int counter)
    {
        // Example: (7, int.MaxValue) becomes (8, 0), which still compares as later.
        if (counter == int.MaxValue)
        {
            // Carry into the instant rather than wrapping the counter, which would mint an earlier
            // stamp and silently invert the order the highest observed stamp establishes.
            micros += 1;
            return 0;
        }

        return counter + 1;
    }

    private long PhysicalMicros()
    {
        // The *effective* instant rather than the raw one: the logical clock is the component that
        // must honour an Adjust, because the high-water mark is stamped through it. Were this left
        // on Now, a mark raised by an adjustment would be judged against an unadjusted clock.
        return clock.Effective.ToUnixTimeMilliseconds() * 1000L;
    }

}
