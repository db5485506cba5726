using TalroVia.Core.Capabilities;

namespace TalroVia.Core.Identity;

/// <summary>
/// Mints version 7 identifiers whose generation order agrees with the order they sort in.
/// </summary>
/// <remarks>
/// <para>
/// The timestamp comes from the injected clock, and the random tail from the injected random
/// source. The sequence keeps identifiers in order inside one clock tick.
/// </para>
/// <para>
/// The whole state is <c>clock value | sequence</c>: the millisecond value sits above the
/// <see cref="Uuid7.CounterBits"/> bits of the sequence.
/// </para>
/// </remarks>
public sealed class Uuid7Generator : IIdGenerator
{
    private readonly IClock _clock;
    private readonly TalroVia.Core.Capabilities.IRandom _random;

    /// <summary>
    /// The packed clock-and-sequence state; it starts at zero, meaning millisecond 0 with sequence
    /// 0.
    /// </summary>
    private long _state;

    /// <exception cref="ArgumentNullException"><paramref name="clock"/> or <paramref name="random"/> is <see langword="null"/>.</exception>
    public Uuid7Generator(IClock clock, TalroVia.Core.Capabilities.IRandom random)
    {
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(random);
        _clock = clock;
        _random = random;
    }

    /// <summary>
    /// Mints the next identifier: the clock's millisecond and the sequence from the advanced state,
    /// and a random tail from the injected source.
    /// </summary>
    public Guid NewId()
    {
        long observed = _clock.Effective.ToUnixTimeMilliseconds();
        long current, next;
        // Compare-and-swap, so two threads never take the same clock-and-sequence value.
        do
        {
            current = Interlocked.Read(ref _state);
            next = Advance(current, observed);
        }
        while (Interlocked.CompareExchange(ref _state, next, current) != current);

        Span<byte> tail = stackalloc byte[Uuid7.RandomTailBytes];
        _random.NextBytes(tail);
        return Uuid7.Compose(next >> Uuid7.CounterBits, (int)(next & Uuid7.CounterMask), tail);
    }

    /// <summary>
    /// Returns the next state. Example with 12 sequence bits: state for ms 1000 at sequence 5 is
    /// 1000 &lt;&lt; 12 | 5; a later reading of 1001 gives 1001 &lt;&lt; 12 and resets the sequence
    /// to 0.
    /// </summary>
    private static long Advance(long current, long observedMilliseconds)
    {
        long currentMilliseconds = current >> Uuid7.CounterBits;

        // Only a strictly later clock reading resets the sequence. An equal or earlier reading
        // keeps counting on the stored millisecond, so a clock that steps back never makes the
        // order go backwards.
        if (observedMilliseconds > currentMilliseconds)
        {
            return observedMilliseconds << Uuid7.CounterBits;
        }

        // An exhausted sequence rolls forward into the next millisecond rather than blocking.
        if ((current & Uuid7.CounterMask) >= Uuid7.CounterMask)
        {
            // The stored millisecond then runs ahead of the real clock until the clock catches up;
            // later calls keep counting from there.
            return (currentMilliseconds + 1) << Uuid7.CounterBits;
        }

        // Adding one only touches the sequence bits, because the check above ensures they are
        // below 4095.
        return current + 1;
    }
}
