namespace TalroVia.Core.Time;

/// <summary>
/// Governs how the time service reacts to a clock that cannot both be right.
/// The mechanism is decided elsewhere; this is the calibration,
/// and the defaults are <b>provisional</b>.
///
/// <para>The inconsistency "backwards and the process has been alive for months" only exists inside
/// a boot epoch, so the high-water mark's anchor is the monotonic clock. That makes checking
/// <em>within</em> an epoch free: the wall clock is re-sampled and compared against the epoch's
/// anchor. Detecting a jump <em>between</em> epochs is where it becomes probabilistic — and the
/// model is deliberately not a loose-contact check: boot time, being recovered
/// from stored wall time, carries base-clock error, so the gap check applies only where genuine
/// persisted starts exist. The tolerances below are that base error.</para>
/// </summary>
public sealed record ClockPlausibilityPolicy
{
    /// <summary>
    /// Two, not one, because the validation below requires at least one and the start-history limit
    /// must be able to hold this many starts.
    /// </summary>
    private const int DefaultImplausibleStartsBeforeBatteryGuidance = 2;
    /// <summary>
    /// Must stay at or above the battery-guidance count; Create rejects a history limit smaller
    /// than it.
    /// </summary>
    private const int DefaultStartHistoryReadLimit = 256;

    // Discipline from a dusty test-mode sync is tens of milliseconds; oscillator drift over the
    // longest offline gap before a closeout does not reach these. A deliberate clock change without
    // any reboot does.
    private static readonly TimeSpan DefaultBehindTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Twelve times the five-minute behind tolerance, so a disagreement between 5 and 60 minutes is
    /// neither absorbed nor warned about.
    /// </summary>
    private static readonly TimeSpan DefaultBehindWarningThreshold = TimeSpan.FromHours(1);

    // Asymmetric by nature: a fresh RTC often boots to the epoch, and granting a month there would
    // hide exactly the tampering the classification exists to report.
    private static readonly TimeSpan DefaultAheadTolerance = TimeSpan.FromDays(30);
    /// <summary>
    /// A year and a day, so only an ahead disagreement beyond 366 days produces a warning, well
    /// past the 30-day silent band.
    /// </summary>
    private static readonly TimeSpan DefaultAheadWarningThreshold = TimeSpan.FromDays(366);

    /// <summary>
    /// Equal to the ahead tolerance by default, but validated and overridden independently, so
    /// changing one does not move the other.
    /// </summary>
    private static readonly TimeSpan DefaultMaximumRemoteStampSkew = TimeSpan.FromDays(30);

    /// <summary>
    /// Must be at least zero; Create throws on a negative value rather than clamping it.
    /// </summary>
    private static readonly TimeSpan DefaultRepeatedEpochTolerance = TimeSpan.FromDays(1);

    /// <summary>The calibration compiled in until subsystem 16 ships a real one. Provisional.</summary>
    public static ClockPlausibilityPolicy ProvisionalDefault { get; } = Create();

    /// <summary>
    /// Private so every instance passes through Create's checks; a with-expression on this record
    /// still copies values without re-running them.
    /// </summary>
    private ClockPlausibilityPolicy(
        TimeSpan behindTolerance,
        TimeSpan behindWarningThreshold,
        TimeSpan aheadTolerance,
        TimeSpan aheadWarningThreshold,
        TimeSpan repeatedEpochTolerance,
        int implausibleStartsBeforeBatteryGuidance,
        int startHistoryReadLimit,
        TimeSpan? maximumTrustedForwardJump,
        DateTimeOffset? plausibilityFloor,
        TimeSpan maximumRemoteStampSkew)
    {
        BehindTolerance = behindTolerance;
        BehindWarningThreshold = behindWarningThreshold;
        AheadTolerance = aheadTolerance;
        AheadWarningThreshold = aheadWarningThreshold;
        RepeatedEpochTolerance = repeatedEpochTolerance;
        ImplausibleStartsBeforeBatteryGuidance = implausibleStartsBeforeBatteryGuidance;
        StartHistoryReadLimit = startHistoryReadLimit;
        MaximumTrustedForwardJump = maximumTrustedForwardJump;
        PlausibilityFloor = plausibilityFloor;
        MaximumRemoteStampSkew = maximumRemoteStampSkew;
    }

    /// <summary>How far behind the epoch anchor a disagreement is absorbed silently.</summary>
    public TimeSpan BehindTolerance { get; }

    /// <summary>Behind the anchor by more than this and the device is operated on only with a computed fact says so.</summary>
    public TimeSpan BehindWarningThreshold { get; }

    /// <summary>How far ahead of the epoch anchor a disagreement is absorbed silently — resource-bound by design.</summary>
    public TimeSpan AheadTolerance { get; }

    /// <summary>Ahead of the anchor by more than this and the device is operated on only with a computed fact says so.</summary>
    public TimeSpan AheadWarningThreshold { get; }

    /// <summary>
    /// The tolerance for an ordinary clock discipline between two starts of the same boot epoch.
    /// Default is 24 hours because the sync cadence is every 72 hours and the base oscillator can
    /// be many minutes fast. A larger disagreement inside a steady epoch is evidence the running
    /// monotonic clock anchored a wrong wall clock; a single larger disagreement is not enough to
    /// distinguish a genuine 30-day reboot from tampering, so trust is not granted.
    /// </summary>
    public TimeSpan RepeatedEpochTolerance { get; }

    /// <summary>
    /// Consecutive implausible starts before the host may suggest a battery check. The first
    /// implausible start can still be genuine after a 30-day trusted shutdown, so default to two.
    /// </summary>
    public int ImplausibleStartsBeforeBatteryGuidance { get; }

    /// <summary>Most recent start facts read per plausibility check and per repeated-epoch estimate.</summary>
    public int StartHistoryReadLimit { get; }

    /// <summary>Cross-epoch guard derived from retained starts and user-trusted durations, or null for none.</summary>
    public TimeSpan? MaximumTrustedForwardJump { get; }

    /// <summary>
    /// Earliest instant the device may report while no mark exists. Null is deliberate: subsystem
    /// 16 supplies the installer-set floor; until then <see cref="EffectiveTime"/> reports
    /// <see cref="DateTimeOffset.MinValue"/> rather than fabricating an epoch in this class.
    /// The floor fault checks drive no trust granting.
    /// </summary>
    public DateTimeOffset? PlausibilityFloor { get; }

    /// <summary>How far a remote stamp may sit from this device's recorded genuine clock before it is dropped.</summary>
    public TimeSpan MaximumRemoteStampSkew { get; }

    /// <summary>
    /// Builds a validated policy. Every parameter is a test-and-local-calibration seam; the
    /// defaults are the mechanism's provisional numbers.
    /// </summary>
    public static ClockPlausibilityPolicy Create(
        TimeSpan? behindTolerance = null,
        TimeSpan? behindWarningThreshold = null,
        TimeSpan? aheadTolerance = null,
        TimeSpan? aheadWarningThreshold = null,
        TimeSpan? repeatedEpochTolerance = null,
        int? implausibleStartsBeforeBatteryGuidance = null,
        int? startHistoryReadLimit = null,
        TimeSpan? maximumTrustedForwardJump = null,
        DateTimeOffset? plausibilityFloor = null,
        TimeSpan? maximumRemoteStampSkew = null)
    {
        // Defaults are resolved before validation, so a supplied value and a default are held to
        // the same range checks.
        var behind = behindTolerance ?? DefaultBehindTolerance;
        var ahead = aheadTolerance ?? DefaultAheadTolerance;
        var repeatedEpoch = repeatedEpochTolerance ?? DefaultRepeatedEpochTolerance;
        var batteryGuidance = implausibleStartsBeforeBatteryGuidance ?? DefaultImplausibleStartsBeforeBatteryGuidance;
        var startHistory = startHistoryReadLimit ?? DefaultStartHistoryReadLimit;
        var skew = maximumRemoteStampSkew ?? DefaultMaximumRemoteStampSkew;
        // A zero tolerance is accepted and means every disagreement in that direction is reported
        // rather than absorbed.
        ArgumentOutOfRangeException.ThrowIfLessThan(behind, TimeSpan.Zero, nameof(behindTolerance));
        ArgumentOutOfRangeException.ThrowIfLessThan(ahead, TimeSpan.Zero, nameof(aheadTolerance));
        ArgumentOutOfRangeException.ThrowIfLessThan(repeatedEpoch, TimeSpan.Zero, nameof(repeatedEpochTolerance));
        ArgumentOutOfRangeException.ThrowIfLessThan(skew, TimeSpan.Zero, nameof(maximumRemoteStampSkew));
        // Each warning threshold must be at least its tolerance; equal values are allowed and
        // leave no silent-but-unwarned band.
        ArgumentOutOfRangeException.ThrowIfLessThan(behindWarningThreshold ?? DefaultBehindWarningThreshold, behind, nameof(behindWarningThreshold));
        ArgumentOutOfRangeException.ThrowIfLessThan(aheadWarningThreshold ?? DefaultAheadWarningThreshold, ahead, nameof(aheadWarningThreshold));
        // At least one implausible start is needed before guidance; zero would suggest a battery
        // check with no evidence.
        ArgumentOutOfRangeException.ThrowIfLessThan(batteryGuidance, 1, nameof(implausibleStartsBeforeBatteryGuidance));
        // The history read must reach back far enough to count the consecutive implausible starts,
        // e.g. a limit of 1 with guidance of 2 is rejected.
        ArgumentOutOfRangeException.ThrowIfLessThan(startHistory, batteryGuidance, nameof(startHistoryReadLimit));
        // Null means no forward-jump guard and skips the check entirely; only a supplied value
        // must be non-negative.
        if (maximumTrustedForwardJump is { } jump)
        {
            ArgumentOutOfRangeException.ThrowIfLessThan(jump, TimeSpan.Zero, nameof(maximumTrustedForwardJump));
        }
        // Warning thresholds are re-resolved here from the same defaults used in validation, so
        // the stored values are the ones that were checked.
        return new ClockPlausibilityPolicy(
            behind,
            behindWarningThreshold ?? DefaultBehindWarningThreshold,
            ahead,
            aheadWarningThreshold ?? DefaultAheadWarningThreshold,
            repeatedEpoch,
            batteryGuidance,
            startHistory,
            maximumTrustedForwardJump,
            plausibilityFloor,
            skew);
    }
}
