/*
 * Supplies wall-clock time, a monotonic reading and random numbers straight from the host machine,
 * so one instance can serve wherever the launch and the id generator want a clock, a monotonic
 * source or randomness.
 */
using System.Diagnostics;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;

namespace TalroVia.Application.Tests.Persistence;

/// <summary>The test's own clock, monotonic time and randomness: the machine's, read directly.</summary>
internal sealed class TestClock : IClock, IMonotonicTime, IRandom
{
    private readonly Stopwatch elapsed = Stopwatch.StartNew();

    /// <summary>
    /// Each instance gets its own session id, so readings from two TestClock instances never share
    /// a session.
    /// </summary>
    public BootSessionId Session { get; } = BootSessionId.FromGuid(Guid.NewGuid());

    /// <summary>
    /// Elapsed time since this instance was built, tagged with its session.
    /// </summary>
    public MonotonicReading Read() => new(Session, elapsed.Elapsed);

    public DateTimeOffset SystemUtc => DateTimeOffset.UtcNow;

    public MonotonicReading Monotonic => Read();

    public DateTimeOffset Effective => DateTimeOffset.UtcNow;

    public long Seed => 0;

    public int NextInt32(int minInclusive, int maxExclusive) => Random.Shared.Next(minInclusive, maxExclusive);

    public long NextInt64(long minInclusive, long maxExclusive) => Random.Shared.NextInt64(minInclusive, maxExclusive);

    public void NextBytes(Span<byte> destination) => Random.Shared.NextBytes(destination);
}
