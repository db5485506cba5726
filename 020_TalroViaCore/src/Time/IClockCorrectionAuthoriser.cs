namespace TalroVia.Core.Time;

/// <summary>
/// Decides whether a request to lower the high-water mark may go ahead, and names the audit entry
/// that records the decision.
/// </summary>
public interface IClockCorrectionAuthoriser
{
    /// <summary>
    /// Grants or refuses <paramref name="request"/>; a grant carries the UID of the audit entry that
    /// authorised it.
    /// </summary>
    ClockCorrectionAuthorisation Authorise(HighWaterMarkCorrectionRequest request);
}
