using TalroVia.Core.Time;

namespace TalroVia.Core.Numbering;

/// <summary>
/// The numbering service: the one place a running integer becomes the document number a user sees,
/// pure over a <see cref="INumberingCounterStore"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Numeration is kept per series key, never per terminal.</b> A <see cref="NumberingSeriesKey"/>
/// names the document type, branch and register, and the store holds one counter for each.
/// </para>
/// <para>
/// <b>Each allocation is its own reservation.</b> <see cref="Allocate"/> reads the
/// counter, decides the next number, persists the advanced counter and returns - one allocation per call.
/// A caller that mints several documents calls it several times, and every number it receives is reserved
/// whether or not the document then completes: a cancellation leaves a permanent gap, it never hands a number
/// back for reuse.
/// </para>
/// <para>
/// <b>The series key is part of the reservation's identity.</b> <see cref="Allocate"/> checks
/// that the counter it reads back is the one the key asked for, and refuses to proceed where it is not: a store
/// that paired one series with another's counter would otherwise hand out the wrong series' number, silently.
/// </para>
/// </remarks>
public sealed class NumberingAllocator
{
    private readonly INumberingCounterStore _counters;

    /// <summary>Creates the allocator over the counter store.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="counters"/> is <see langword="null"/>.</exception>
    public NumberingAllocator(INumberingCounterStore counters)
    {
        ArgumentNullException.ThrowIfNull(counters);
        _counters = counters;
    }

    /// <summary>Reads the counter, resolves the reset occasion and the number as one decision, writes the advanced counter and returns the rendered number.</summary>
    /// <param name="series">The series to allocate from; the counter the store returns must belong to it, checked on every call.</param>
    /// <param name="effectiveTime">The stamped effective time; the counter store cannot verify the caller has stamped it.</param>
    /// <param name="calendar">The calendar the reset rule reads.</param>
    /// <returns>The allocation, with the counter already written back to the store.</returns>
    /// <exception cref="ArgumentNullException">A reference argument is <see langword="null"/>.</exception>
    /// <exception cref="InvalidOperationException">The counter store answered a request for a different series than the one asked.</exception>
    public NumberAllocation Allocate(NumberingSeries series, DateTimeOffset effectiveTime, BusinessDayCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(series);
        ArgumentNullException.ThrowIfNull(calendar);

        // The occasion is resolved before the store is read, so the period decision depends only
        // on the effective time and the calendar.
        NumberingOccasion occasion = series.OccasionOf(effectiveTime, calendar);

        NumberingCounter? stored = _counters.Read(series.Key);

        // A missing counter is allowed and opens the series; a counter for a different key is
        // refused before anything is written.
        if (stored is not null && stored.Key != series.Key)
        {
            // The store returns exactly the series requested, or nothing at all: the allocator checks
            // rather than trusting the store.
            throw new InvalidOperationException(
                FormattableString.Invariant(
                    $"The counter store answered a request for series {series.Key.DocumentType}/'{series.Key.Scope.BranchCode}' with a counter for {stored.Key.DocumentType}/'{stored.Key.Scope.BranchCode}' (BR3, SYN-OFF-008)."));
        }

        (long number, NumberAllocationCause cause, NumberingPeriod period) = Decide(series, stored, occasion);

        // Building the counter runs its checks, including the refusal of a negative number, before
        // anything is written, so a bad number is never persisted.
        NumberingCounter counter = NumberingCounter.For(series.Key, period, number);
        string documentNumber = series.Render(number, occasion);
        // The write happens before the return, so the number counts as reserved even if the caller
        // then fails; a number is never handed back for reuse.
        _counters.Write(counter);

        return new NumberAllocation(
            documentNumber,
            number,
            occasion,
            cause,
            counter);
    }

    /// <summary>Decides which number an occasion reserves and which period the reservation is kept under.</summary>
    /// <remarks>
    /// <list type="bullet">
    /// <item><description>No counter yet: the series opens at its starting number.</description></item>
    /// <item><description>Same period as the counter: the counter advances.</description></item>
    /// <item><description>A different reset rule: the rule was reconfigured; the counter advances under the new period.</description></item>
    /// <item><description>Same rule, later period: the period rolls over and the series restarts.</description></item>
    /// <item><description>Otherwise the effective time regressed: the counter advances and keeps its own period.</description></item>
    /// </list>
    /// </remarks>
    private static (long Number, NumberAllocationCause Cause, NumberingPeriod Period) Decide(NumberingSeries series, NumberingCounter? stored, NumberingOccasion occasion)
    {
        // The order of these tests matters: a change of reset rule is tested before the rollover,
        // so a reconfigured rule continues the sequence instead of restarting it.
        if (stored is null)
        {
            return (series.StartingNumber, NumberAllocationCause.SeriesOpened, occasion.Period);
        }

        if (stored.Period == occasion.Period)
        {
            return (series.Advance(stored.LastAllocatedNumber), NumberAllocationCause.PeriodContinued, occasion.Period);
        }

        if (stored.Period.Reset != occasion.Period.Reset)
        {
            return (series.Advance(stored.LastAllocatedNumber), NumberAllocationCause.ResetRuleReconfigured, occasion.Period);
        }

        if (IsLaterThan(occasion.Period, stored.Period))
        {
            return (series.StartingNumber, NumberAllocationCause.PeriodRolledOver, occasion.Period);
        }

        // Reached when the period is the same length but not later, including when either side has
        // no first business day; the stored period is kept so a clock set back cannot rewind it.
        return (series.Advance(stored.LastAllocatedNumber), NumberAllocationCause.EffectiveTimeRegressed, stored.Period);
    }

    /// <remarks>
    /// A wall clock can be set back, so the effective time is not a chronology: a period earlier than the
    /// counter's is not a rollover, and the counter keeps its period rather than being overwritten.
    /// </remarks>
    private static bool IsLaterThan(NumberingPeriod candidate, NumberingPeriod incumbent)
    {
        // Example: a counter for the period starting on the 1st of one month and an occasion
        // starting on the 1st of the next month counts as a rollover, and the series restarts.
        if (candidate.FirstBusinessDay is { } candidateDay
            && incumbent.FirstBusinessDay is { } incumbentDay)
        {
            // Both periods start on a business day: the later start is the later period.
            return candidateDay > incumbentDay;
        }

        // Without a first business day on both sides there is nothing to compare, and the period is not later.
        return false;
    }
}
