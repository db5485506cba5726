using TalroVia.Application.Numbering;
using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;
using TalroVia.Persistence.Engine;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// Seeds a numbering counter into the database unless the stored counter already binds the target's period
/// and has allocated at least as far (<see cref="CounterSeedOutcome"/>).
/// </summary>
[EditionFeature(Feature.NumberingIntegrity)]
public sealed class SqliteNumberingCounterSeeder : INumberingCounterSeeder
{
    private readonly DatastoreWriter writer;
    private readonly int deviceOrdinal;

    public SqliteNumberingCounterSeeder(DatastoreWriter writer, int deviceOrdinal)
    {
        ArgumentNullException.ThrowIfNull(writer);
        this.writer = writer;
        this.deviceOrdinal = deviceOrdinal;
    }

    public CounterSeedOutcome TrySeed(NumberingCounter target)
    {
        ArgumentNullException.ThrowIfNull(target);
        // The read and the write run in one submitted unit on the same connection, so the
        // comparison judges the counter the write replaces.
        return writer.Submit(connection =>
        {
            var counters = new SqliteNumberingCounterStore(connection, deviceOrdinal);
            var captured = counters.Read(target.Key);
            // Seeding over a counter that observed this company's sequence would let the next allocation re-issue
            // one of its numbers.
            if (captured is not null
                && NumberingNextNumberRules.Binds(captured, target.Period)
                && captured.LastAllocatedNumber >= target.LastAllocatedNumber)
            {
                // Nothing is written; the outcome reports the stored number that won.
                return new CounterSeedOutcome(false, captured.LastAllocatedNumber);
            }
            // Reached when there is no stored counter, it binds another period, or it is behind
            // the target; then the target replaces it.
            counters.Write(target);
            // The previous number is null when no counter was stored.
            return new CounterSeedOutcome(true, captured?.LastAllocatedNumber);
        }).GetAwaiter().GetResult();
    }
}
