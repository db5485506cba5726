using TalroVia.Core.Numbering;
using TalroVia.Core.Time;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Reads, for one series, the next number the Add-new screen's configuration block shows: the number after
/// the larger of the bound counter's last allocated number and the last occupied number of the current
/// period, or the series' start when neither exists. It also reports the counter-only next number.
///
/// Stays read-only: it performs no counter mutation.
///
/// FAILS SOFT — a removed series answers a "not available" floor, and a definition that cannot be built
/// answers a "not available" floor carrying the build fault.
/// </summary>
public sealed class NextNumberFloorReader
{
    private readonly INumberingSeriesStore series;
    private readonly INumberingCounterQuery counters;
    private readonly INumberingOccupancyStore occupancy;

    public NextNumberFloorReader(
        INumberingSeriesStore series,
        INumberingCounterQuery counters,
        INumberingOccupancyStore occupancy)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(occupancy);

        this.series = series;
        this.counters = counters;
        this.occupancy = occupancy;
    }

    /// <summary>
    /// Reads the next-number floor of one series at <paramref name="instant"/>.
    /// </summary>
    public NextNumberFloor ReadFloor(Guid seriesUid, DateTimeOffset instant, BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);

        var assessment = Assess(seriesUid, instant, calendar);

        return assessment?.Floor
            // A removed series answers the "not available" shape.
            ?? new NextNumberFloor(seriesUid, false, NumberingSeriesFault.UnknownSeries,
                null, 0L, 0L, 1L);
    }

    /// <summary>
    /// The single place the floor is derived. <c>null</c> stands for a removed series.
    /// </summary>
    internal (NumberingSeries Series, NumberingOccasion Occasion, NextNumberFloor Floor)? Assess(
        Guid seriesUid, DateTimeOffset instant, BusinessDayCalendar calendar)
    {
        var definition = series.Find(seriesUid);
        if (definition is null)
        {
            return null;
        }

        if (!definition.TryBuild(out var built, out var fault))
        {
            // A definition that fails to build still yields a floor, carrying its fault and its
            // own increment, but with no series or occasion. Callers have to check the floor's
            // availability before using either.
            return (null, null, new NextNumberFloor(
                definition.Uid, false, fault, null, 0L, 0L, definition.Increment));
        }

        var occasion = built.OccasionOf(instant, calendar);

        var counter = counters.Read(built.Key);
        // A counter counts only when it binds to the current period. A counter left over from an
        // earlier monthly period is ignored, so its high number cannot raise the new period's
        // floor.
        var boundCounter = counter is not null && NumberingNextNumberRules.Binds(counter, occasion.Period)
            ? counter
            : null;
        var scan = occupancy.Scan(NumberingGapQuery.For(built, occasion.Period));

        // This takes the last run's LastNumber as the highest occupied number, which relies on the
        // scan returning runs in ascending order.
        long? lastOccupied = scan.Runs.Count != 0
            ? scan.Runs[scan.Runs.Count - 1].LastNumber
            : null;
        // With a counter at 41 and occupancy up to 45, lastNumber is 45 and the next number is
        // Advance(45), for example 46 with increment 1, while regimeNow stays Advance(41), or 42.
        var lastNumber = Max(boundCounter?.LastAllocatedNumber, lastOccupied);

        // This is the counter-only next number. It differs from nextNumber when documents occupy
        // numbers past the counter.
        var regimeNow = boundCounter is not null
            ? built.Advance(boundCounter.LastAllocatedNumber)
            : built.StartingNumber;
        var nextNumber = lastNumber is { } last
            ? built.Advance(last)
            : built.StartingNumber;

        return (
            built,
            occasion,
            new NextNumberFloor(
                definition.Uid,
                true,
                NumberingSeriesFault.None,
                lastNumber,
                nextNumber,
                regimeNow,
                built.Increment));
    }

    /// <summary>The larger of two optional numbers, or whichever one is present.</summary>
    internal static long? Max(long? left, long? right)
        => left is { } leftValue && right is { } rightValue
            ? Math.Max(leftValue, rightValue)
            : left ?? right;
}
