using TalroVia.Core.Time;

namespace TalroVia.Core.Capabilities;

/// <summary>
/// The injected time capability. No business decision reads the operating-system clock
/// directly; every decision reads one of these.
/// </summary>
public interface IClock
{
    /// <summary>
    /// The operating-system wall clock in UTC, which may be set back or forward by the user.
    /// </summary>
    DateTimeOffset SystemUtc { get; }

    /// <summary>
    /// A reading that only moves forward within one boot; see its session before comparing two.
    /// </summary>
    MonotonicReading Monotonic { get; }

    /// <summary>
    /// The time business decisions use, as opposed to the raw system value.
    /// </summary>
    DateTimeOffset Effective { get; }
}
