using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;

namespace TalroVia.Composition;

/// <summary>
/// The host's clock: the wall clock as the operating system reports it, the monotonic reading,
/// and the effective time derived from the high-water mark the launch anchors it to, never
/// below the build's plausibility floor (<see cref="EffectiveTime.Resolve"/>).
/// </summary>
public sealed class SystemClock : IClock
{
    private readonly IMonotonicTime monotonic;
    private readonly DateTimeOffset floor;
    private readonly Lock gate = new();
    private HighWaterMark mark = HighWaterMark.None;
    private DateTimeOffset lastEffective = DateTimeOffset.MinValue;

    /// <param name="monotonic">The elapsed-time source.</param>
    /// <param name="floor">The earliest instant this build accepts.</param>
    public SystemClock(IMonotonicTime monotonic, DateTimeOffset floor)
    {
        this.monotonic = monotonic ?? throw new ArgumentNullException(nameof(monotonic));
        this.floor = floor.ToUniversalTime();
    }

    /// <inheritdoc />
    public DateTimeOffset SystemUtc => DateTimeOffset.UtcNow;

    /// <summary>The high-water mark the effective time is anchored to.</summary>
    public HighWaterMark Mark
    {
        get
        {
            lock (gate) return mark;
        }
    }

    /// <summary>The earliest instant this build accepts.</summary>
    public DateTimeOffset PlausibilityFloor => floor;

    /// <inheritdoc />
    public MonotonicReading Monotonic => monotonic.Read();

    /// <inheritdoc />
    public DateTimeOffset Effective
    {
        get
        {
            var now = monotonic.Read();
            var system = SystemUtc;
            lock (gate)
            {
                // Never steps back within the process, whatever the wall clock does.
                var resolved = EffectiveTime.Resolve(mark, system, now, floor);
                if (resolved > lastEffective) lastEffective = resolved;
                return lastEffective;
            }
        }
    }

    /// <summary>
    /// Anchors the effective time to a high-water mark the launch established; a mark that would
    /// derive an earlier instant than the one in force is kept only if it is the first.
    /// </summary>
    public void Anchor(HighWaterMark anchored)
    {
        if (!anchored.IsEstablished) return;
        var now = monotonic.Read();
        lock (gate)
        {
            if (!mark.IsEstablished
                || EffectiveTime.Derive(anchored, now, floor) >= EffectiveTime.Derive(mark, now, floor))
            {
                mark = anchored;
            }
        }
    }
}
