namespace TalroVia.Core.Numbering;

/// <summary>
/// The living running number of a numbering series: one per
/// branch-register pair, never one per terminal.
/// </summary>
public sealed record NumberingCounter
{
    private NumberingCounter(NumberingSeriesKey key, NumberingPeriod period, long lastAllocatedNumber)
    {
        Key = key;
        Period = period;
        LastAllocatedNumber = lastAllocatedNumber;
    }

    /// <summary>Series identity; persisted per branch-register pair, never per terminal.</summary>
    public NumberingSeriesKey Key { get; }

    /// <summary>The reset occasion the stored number was drawn under; a later stamping under a different occasion rolls the counter before reserving.</summary>
    public NumberingPeriod Period { get; }

    /// <summary>The number most recently reserved, and the height the counter advances from under its <c>Period</c>; by construction never negative (<see cref="For"/>).</summary>
    public long LastAllocatedNumber { get; }

    /// <summary>Builds a counter.</summary>
    /// <exception cref="ArgumentNullException">A reference argument is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="lastAllocatedNumber"/> is negative: a numbering series never issues one.</exception>
    public static NumberingCounter For(NumberingSeriesKey key, NumberingPeriod period, long lastAllocatedNumber)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(period);

        // Zero is allowed, so a counter may stand below the series' starting number.
        if (lastAllocatedNumber < 0L)
        {
            throw new ArgumentOutOfRangeException(
                nameof(lastAllocatedNumber),
                lastAllocatedNumber,
                "A numbering series never issues a negative number, so none can have been the last allocated (CFG-NUM-002).");
        }

        return new NumberingCounter(key, period, lastAllocatedNumber);
    }
}
