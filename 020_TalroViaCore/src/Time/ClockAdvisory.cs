namespace TalroVia.Core.Time;

/// <summary>
/// The advice a clock reading or the session-start history has for the operator, if any.
/// </summary>
public enum ClockAdvisory
{
    /// <summary>Nothing to advise.</summary>
    None = 0,

    /// <summary>
    /// The system clock disagrees with the time derived from an established mark — a disagreement
    /// worth a row in the correction journal.
    /// </summary>
    SystemClockDisagreesWithDerivedTime = 1,

    /// <summary>
    /// Several starts in a row came up with an untrustworthy clock — the shape of a device that
    /// cannot keep time across a power-off, so its clock battery may need replacing.
    /// </summary>
    ComputerBatteryMayNeedReplacing = 2,
}
