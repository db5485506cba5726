namespace TalroVia.Core.Time;

/// <summary>
/// How sure the device is about an instant it stamps — carried beside every
/// <see cref="DocumentTimestamps.OccurredAtUtc"/> and stored with the row as its number.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="Trusted"/>, <see cref="Derived"/> and <see cref="Suspect"/> are the three bands
/// <see cref="ClockPlausibility.Classify"/> puts a reading in. The other members name where a time
/// came from when no reading was judged at all, so a row never claims more confidence than the
/// writer had.
/// </para>
/// <para>
/// <see cref="Trusted"/> is the default on purpose: a report may quote an instant only when its
/// confidence is the default, and <see cref="ClockIntegrityMonitor"/> keeps its own flag for
/// "not yet classified" because the default is a real band. The numbers are stored, so they never
/// move.
/// </para>
/// </remarks>
public enum TimeConfidence
{
    /// <summary>The system clock agreed with the time derived from the high-water mark, within tolerance.</summary>
    Trusted = 0,

    /// <summary>
    /// The instant was derived from the mark and the monotonic clock: the system clock disagreed by
    /// more than the tolerance but not past the warning threshold, or there was no mark to compare with.
    /// </summary>
    Derived = 1,

    /// <summary>The system clock disagreed with the derived time past the warning threshold.</summary>
    Suspect = 2,

    /// <summary>Nothing was judged: no assessment of the clock was available when the time was taken.</summary>
    Unknown = 3,

    /// <summary>The time was read with no source of confidence behind it, so it must not be shown as sure.</summary>
    Untrusted = 4,

    /// <summary>The time was taken before the clock was assessed, during the launch that registers this device.</summary>
    Low = 5,

    /// <summary>The time was confirmed by another device the branch already trusts, not read off this one's clock.</summary>
    Confirmed = 6,

    /// <summary>The time belongs to an operation left half done and repaired later, so when it happened is in doubt.</summary>
    Disputed = 7,

    /// <summary>The clock is known to have been set wrongly, so its readings carry that taint even without a mark.</summary>
    Tainted = 8,
}
