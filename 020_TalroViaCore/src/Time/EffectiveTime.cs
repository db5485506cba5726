namespace TalroVia.Core.Time;

/// <summary>
/// The effective clock: the one function behind every "time now" in the system except the Z-report's
/// own wall-clock line. Every property here is a hard
/// requirement rather than a goal.
///
/// <para>Two inputs, one output, and — deliberately — none of them is the system clock. The mark
/// carries the sequence; the monotonic reading carries the progression within it. So the value
/// cannot be moved backwards by any change to the host clock, because the host clock is not an
/// input: not by NTP, not by a manual change, not by a dead RTC booting to 1970, not by a suspend
/// that stopped the tick source.</para>
///
/// <para>Pure: no I/O, no state, no ambient clock. The host samples the wall clock and passes it
/// in, which is what makes the disagreement recordable and the function testable.</para>
/// </summary>
public static class EffectiveTime
{
    /// <summary>
    /// Derives the effective instant for a reading.
    ///
    /// <para>With an established mark this is <c>instant + (now − anchor)</c>, where the anchor is
    /// the monotonic reading the mark was established at. The monotonic clock has an arbitrary
    /// origin — not shared between hosts, reset at boot — so the anchor is what relates it to
    /// calendar time, and what keeps this an <em>interval from a known instant</em> rather than a
    /// comparison of two clock values.</para>
    ///
    /// <para>A reading that does not advance past the anchor contributes nothing. That covers the
    /// two ways a monotonic value can read small: two callers sampling under a monotonic clock with
    /// coarse timer resolution, and a source that went backwards — the identity rule is what turns
    /// the second case into an invariant violation rather than a result.</para>
    ///
    /// <para>Without one, the floor; without the floor, <see cref="DateTimeOffset.MinValue"/>, so
    /// nothing may invent an epoch.</para>
    /// </summary>
    /// <param name="mark">The session's mark.</param>
    /// <param name="now">A reading whose <see cref="MonotonicReading.Authority"/> matches the mark's.</param>
    /// <param name="floor">The host's installed floor; a value below it is never returned.</param>
    /// <returns>UTC.</returns>
    public static DateTimeOffset Derive(HighWaterMark mark, MonotonicReading now, DateTimeOffset? floor = null)
    {
        // An unestablished mark has no meaningful anchor, so no elapsed time is added.
        if (!mark.IsEstablished)
        {
            // The floor is normalised to UTC so the result is always UTC whatever offset the
            // caller supplied.
            return floor is { } established ? established.ToUniversalTime() : DateTimeOffset.MinValue;
        }

        // Starts at zero so an absent or non-positive interval leaves the result at the mark's
        // instant.
        var elapsed = TimeSpan.Zero;
        // A null interval (e.g. different authority) or a zero or negative one is ignored, so the
        // result never falls below the mark.
        if (now.Since(mark.Anchor) is { } interval && interval > TimeSpan.Zero)
        {
            elapsed = interval;
        }

        // Example: mark at 10:00:00 anchored at tick 1000 s, reading at 1300 s gives 10:05:00.
        var derived = mark.Instant + elapsed;

        // The floor wins whenever the derivation would step below it.
        return floor is { } raised && raised.ToUniversalTime() > derived ? raised.ToUniversalTime() : derived;
    }

    /// <summary>
    /// Whether a derived instant is at or after its mark — the bootstrap's postcondition
    /// (at or one millisecond after the latest retained stamp) and
    /// subsystem 12's Tier 3 property. Always true for an unestablished mark, which is the
    /// derivation's monotone-above-the-floor contract.
    /// </summary>
    public static bool IsMonotonic(HighWaterMark mark, DateTimeOffset derived) =>
        !mark.IsEstablished || derived >= mark.Instant;

    /// <summary>
    /// The mark-and-anchor half of the effective clock. Monotonic on the same host: within a boot
    /// epoch the wall clock is disciplined, and the host never sets it backwards.
    /// </summary>
    /// <param name="mark">The session's established mark.</param>
    /// <param name="systemUtc">The current wall-clock reading from the host capability.</param>
    /// <param name="now">The current monotonic reading.</param>
    /// <param name="floor">The host's installed floor; passed through to derivation.</param>
    /// <returns>The later of the derived effective instant and <paramref name="systemUtc"/>, both UTC.</returns>
    public static DateTimeOffset Resolve(
        HighWaterMark mark,
        DateTimeOffset systemUtc,
        MonotonicReading now,
        DateTimeOffset? floor = null)
    {
        // Derivation first, so the floor and the mark's lower bound apply before the system clock
        // is considered.
        var derived = Derive(mark, now, floor);
        var system = systemUtc.ToUniversalTime();
        // A system clock behind the derived instant never pulls the result back; one ahead of it
        // wins.
        return system > derived ? system : derived;
    }
}
