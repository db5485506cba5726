namespace TalroVia.Core.Time;

/// <summary>
/// The three instants every document carries. The non-negotiable line in the split is
/// that system time is never written into the occurred-at field — so
/// the two records the legal artifact displays (occurred-at and system-clock) are written here,
/// together, and this type cannot be built half-filled.
///
/// <para>Boot-epoch identity and the durable instant are not duplicated here: the boot epoch is a
/// property of the instant (<see cref="MonotonicReading.BootId"/>), and the durable instant is the
/// occurred-at timestamp. Carrying either twice would only let them disagree.</para>
/// </summary>
public readonly record struct DocumentTimestamps(
    DateTimeOffset OccurredAtUtc,
    DateTimeOffset SystemClockUtc,
    MonotonicReading Monotonic,
    TimeConfidence Confidence)
{
    /// <summary>
    /// When the event occurred, in the device's effective-time units — the sequence that
    /// reconstructs during an outage and fixes default report windows.
    ///
    /// <para>Only moves <em>on its own</em>, driven by <see cref="Monotonic"/> or by the mark. The
    /// system clock never enters this value.</para>
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; init; } = OccurredAtUtc;

    /// <summary>
    /// The ground truth the host operating system reported at the same moment — the Z-report's
    /// honestly-local clock. Kept whatever it says; a wrong value is recorded, never corrected.
    /// </summary>
    public DateTimeOffset SystemClockUtc { get; init; } = SystemClockUtc;

    /// <summary>
    /// The fact that makes the timestamp computed rather than merely recorded: the authority, the
    /// sequence generation, the monotonic tick and the boot epoch. Every element present or absent
    /// for a named reason.
    /// </summary>
    public MonotonicReading Monotonic { get; init; } = Monotonic;

    /// <summary>How sure the device is about <see cref="OccurredAtUtc"/>.</summary>
    public TimeConfidence Confidence { get; init; } = Confidence;

    /// <summary>
    /// How far the system clock disagrees with the effective clock — the measurement the Z-report's
    /// reconciliation block carries. Negative means the system clock reads earlier.
    /// </summary>
    public TimeSpan SystemClockDisagreement => SystemClockUtc - OccurredAtUtc;
}
