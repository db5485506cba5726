using TalroVia.Core.Capabilities;
using TalroVia.Core.Numbering;
using TalroVia.Core.Time;

namespace TalroVia.Application.Numbering;

/// <summary>What one series would issue next if it had to number a document now.</summary>
/// <remarks>Nothing here writes anywhere: not a counter, and so not a gap either.</remarks>
public sealed record NumberingSeriesPreview(
    NumberingSeriesDefinition Definition,
    long? NextNumber,
    string NextDocumentNumber,
    NumberAllocationCause Cause,
    bool HasAllocated,
    NumberingSeriesFault Fault);

/// <summary>Previews of what each numbering series would issue next.</summary>
public sealed class NumberingQueries
{
    private readonly INumberingSeriesStore series;
    private readonly INumberingCounterQuery counters;
    private readonly IClock clock;

    public NumberingQueries(INumberingSeriesStore series, INumberingCounterQuery counters, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(counters);
        ArgumentNullException.ThrowIfNull(clock);

        this.series = series;
        this.counters = counters;
        this.clock = clock;
    }

    /// <summary>Everything the screen lists, each carrying where its sequence stands.</summary>
    /// <remarks>One preview session for the lot, so consecutive series on the same scope share a counter read.</remarks>
    public IReadOnlyList<NumberingSeriesPreview> List(BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);

        var stored = series.List();
        var previews = new List<NumberingSeriesPreview>(stored.Count);
        // The session remembers only the last key read, so the sharing pays off when series on one
        // scope come one after another in the store's order.
        var session = OpenPreview();

        foreach (var definition in stored)
        {
            previews.Add(session.Preview(definition, calendar));
        }

        return previews;
    }

    /// <summary>Opens a <see cref="NumberingPreviewSession"/> to share counter reads across several previews.</summary>
    public NumberingPreviewSession OpenPreview() => new(counters, clock);

    /// <summary>One preview, with its own read.</summary>
    public NumberingSeriesPreview Preview(NumberingSeriesDefinition definition, BusinessDayCalendar calendar)
        => OpenPreview().Preview(definition, calendar);
}

/// <summary>One read of the counters for several previews in a row.</summary>
/// <remarks>Consecutive series almost always share a scope, so the read a preview would make is usually the read the one before made. Reopen it once the page's data is rebuilt.</remarks>
public sealed class NumberingPreviewSession
{
    private readonly INumberingCounterQuery counters;
    private readonly IClock clock;
    private NumberingSeriesKey? read;
    private NumberingCounter? counter;

    internal NumberingPreviewSession(INumberingCounterQuery counters, IClock clock)
    {
        this.counters = counters;
        this.clock = clock;
    }

    /// <summary>What one series would issue next, without writing it down.</summary>
    /// <remarks>Allocation stays the allocator's, so a preview cannot drift from what an issue would do. A definition that does not build comes back with its fault, not as an error.</remarks>
    public NumberingSeriesPreview Preview(NumberingSeriesDefinition definition, BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(calendar);

        if (!definition.TryBuild(out var built, out var fault))
        {
            // A definition that does not build still appears in the list, with no number and its
            // fault, instead of stopping the whole listing.
            return new NumberingSeriesPreview(definition, null, string.Empty, NumberAllocationCause.DocumentTypeNotConfigured, false, fault);
        }

        // Only the last key is kept; switching key and back reads the counter again.
        if (read != built.Key)
        {
            counter = counters.Read(built.Key);
            read = built.Key;
        }

        // The real allocator runs against a counter store that writes nothing, so the preview
        // follows the same rules as an issue, including period resets, without reserving a number.
        var allocated = new NumberingAllocator(new PreviewCounters(counter)).Allocate(built, clock.Effective, calendar);

        // HasAllocated reflects whether any counter is stored for the key, not whether this
        // preview allocated.
        return new NumberingSeriesPreview(definition, allocated.Number, allocated.DocumentNumber, allocated.Cause, counter is not null, NumberingSeriesFault.None);
    }

    /// <summary>Drops the remembered read, for after the underlying counters have moved on.</summary>
    public void Reopen()
    {
        // Both fields are cleared together, so the next preview always reads again, even for a key
        // whose counter was null.
        read = null;
        counter = null;
    }

    /// <summary>Answers one stored counter, whatever key asks, and never remembers anything.</summary>
    private sealed class PreviewCounters : INumberingCounterStore
    {
        private readonly NumberingCounter? stored;

        public PreviewCounters(NumberingCounter? stored)
        {
            this.stored = stored;
        }

        /// <summary>
        /// The key is ignored because a session builds one of these per preview, for the key it
        /// just read.
        /// </summary>
        public NumberingCounter? Read(NumberingSeriesKey key) => stored;

        public void Write(NumberingCounter counter)
        {
            // A preview reserves nothing, so there is nothing to write down.
        }
    }
}
