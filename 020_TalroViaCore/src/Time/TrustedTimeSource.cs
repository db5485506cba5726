namespace TalroVia.Core.Time;

/// <summary>
/// The class of evidence an instant offered to a <see cref="HighWaterMark"/> came from — carried
/// in the <see cref="AdvanceResult"/> and journalled with a <see cref="ClockCorrectionEntry"/>.
/// </summary>
/// <remarks>The numbers are stored with the journal, so they never move.</remarks>
public enum TrustedTimeSource
{
    /// <summary>
    /// The effective clock advanced by the monotonic tick since the mark was anchored — what
    /// <see cref="EffectiveTimeRecorder"/> records each interval.
    /// </summary>
    MonotonicTick = 1,

    /// <summary>
    /// The installer-set plausibility floor, offered at launch to establish a mark on a device that
    /// has never had one.
    /// </summary>
    PlausibilityFloor = 2,
}
