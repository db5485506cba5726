using TalroVia.Core.Time;

namespace TalroVia.Core.Capabilities;

/// <summary>
/// The monotonic clock the rest of the system is allowed to read: a time plus its boot session.
/// </summary>
public interface IMonotonicTime
{
    /// <summary>
    /// Readings from different boot sessions are not comparable with each other.
    /// </summary>
    BootSessionId Session { get; }

    /// <summary>
    /// Pair with the session above when storing a reading.
    /// </summary>
    MonotonicReading Read();
}
