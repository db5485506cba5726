using TalroVia.Application.Sync;

namespace TalroVia.Sync;

/// <summary>
/// Retry spacing and the stalled threshold. Pure arithmetic, so the numbers are this one
/// statement — changing a retry tuning surface is a build, not a config.
/// </summary>
/// <remarks>
/// <para>A lost connection is normal and replication is built around it, so a lost
/// connection is never an incident and has no budget.</para>
/// <para>The delay here is read by the caller and slept on the caller's scheduler.</para>
/// <para>There is deliberately no retry ceiling: retrying is correct behaviour and giving
/// up would strand a client that is merely offline. What exists is a threshold at which
/// the state stops being "working" and becomes something the shop can be told.</para>
/// </remarks>
public static class RetryPolicy
{
    /// <summary>The first retry's delay, in seconds — short enough that a momentary outage
    /// costs almost nothing, which is the common case.</summary>
    public const int BaseDelaySeconds = 2;

    /// <summary>The ceiling. Five minutes, not "half an hour": a restaurant phone comes
    /// back often, and the ceiling bounds how long it can sit dark once it has.</summary>
    public const int MaximumDelaySeconds = 300;

    /// <summary>
    /// How many consecutive failed attempts make the pipeline STALLED in the status
    /// projection: 2,4,8,...,256 sums to 510 seconds, so the tenth failure is the first
    /// that is more than about eight and a half minutes without progress.
    /// </summary>
    public const int AttemptsBeforeStalled = 10;

    /// <summary>
    /// The width, in devices, of the dispersion spreading restart deadlines.
    /// </summary>
    public const int DispersionBuckets = 16;

    /// <summary>
    /// One second per bucket — a sixteen-second cycle.
    /// </summary>
    public const int DispersionStepSeconds = 1;

    /// <summary>
    /// The largest offset <see cref="DispersionSecondsFor"/> can add: one bucket short of
    /// a whole cycle.
    /// </summary>
    /// <remarks>
    /// <para>The exponential delay is bounded at <c>MaximumDelaySeconds - MaximumDispersionSeconds</c>
    /// before the offset is added, so the sum never passes the ceiling. An offset that could
    /// push the ceiling any higher would be clamped away, and every client would be back to
    /// the same spacing. The argument belongs to <c>DispersedDelaySecondsFor</c>, which reduces
    /// the delay before adding the seconds rather than adding and clamping, so the range stays
    /// owned in one place instead of being repaired afterwards.</para>
    /// </remarks>
    public const int MaximumDispersionSeconds = 15;

    /// <summary>The base delay for the <paramref name="attempt"/>th consecutive failure
    /// (1 = the first), capped at <see cref="MaximumDelaySeconds"/>. After an accepted
    /// attempt the caller resets to zero and pays nothing.</summary>
    public static int DelaySecondsFor(int attempt)
    {
        // Attempt 0 means the last attempt succeeded, so it costs no delay; negative counts are a
        // caller error.
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        if (attempt == 0)
        {
            return 0;
        }
        // Cap the exponent before shifting: 2 << 8 is already past the ceiling, and the
        // cap keeps the shift well clear of overflow at any attempt count.
        var exponent = Math.Min(attempt - 1, 8);
        // For example attempt 5 gives 2 << 4 = 32 seconds, and attempt 9 gives 512, which the cap
        // reduces to 300.
        return Math.Min(2 << exponent, MaximumDelaySeconds);
    }

    /// <summary>
    /// True once the consecutive failures are long enough that the shop should be told,
    /// rather than that retrying is proceeding normally.
    /// </summary>
    public static bool IsStalled(int attempt)
    {
        // Attempts below ten are normal retrying; the tenth consecutive failure and every later
        // one report stalled.
        return attempt >= AttemptsBeforeStalled;
    }

    /// <summary>The delay for the <paramref name="attempt"/>th consecutive failure with
    /// the device's dispersion offset added.</summary>
    /// <remarks>
    /// <para>The exponential value is first reduced so that reduced-plus-offset cannot
    /// exceed <see cref="MaximumDelaySeconds"/>. Adding the offset and then clamping would
    /// collapse every high-attempt value to the one ceiling.</para>
    /// </remarks>
    public static int DispersedDelaySecondsFor(int attempt, int deviceOrdinal)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(attempt);
        ArgumentOutOfRangeException.ThrowIfLessThan(deviceOrdinal, 1);
        // A reset counter returns 0 even with an offset, so a success never adds dispersion.
        if (attempt == 0)
        {
            return 0;
        }

        var offset = DispersionSecondsFor(deviceOrdinal);
        // The base is held at or below 285, so adding an offset of 0 to 15 yields at most 300; for
        // example ordinal 3 at attempt 9 gets 285 + 3 = 288.
        var reduced = Math.Min(DelaySecondsFor(attempt), MaximumDelaySeconds - MaximumDispersionSeconds);
        // Early attempts keep their exponential value plus the offset, so ordinal 3 at attempt 1
        // waits 2 + 3 = 5 seconds.
        return reduced + offset;
    }

    /// <summary>
    /// How many seconds the device adds of itself, so that a shop's devices spread across
    /// sixteen seconds rather than all retrying together every time they restart. Ordinals
    /// that are a whole number of cycles apart collide by construction.
    /// </summary>
    public static int DispersionSecondsFor(int deviceOrdinal)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(deviceOrdinal, 1);
        // A step of exactly one second, so the pattern is determined by the modulus
        // alone: seconds is ordinal mod buckets.
        return deviceOrdinal % DispersionBuckets;
    }
}
