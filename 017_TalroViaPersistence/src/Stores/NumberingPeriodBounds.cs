using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;

namespace TalroVia.Persistence.Stores;

/// <summary>
/// The business-day window of a numbering period, taken from its first business day.
///
/// <para>
/// Every reset period below answers from its own rule; a reset period without one is refused.
/// </para>
/// </summary>
[EditionFeature(Feature.NumberingIntegrity)]
internal static class NumberingPeriodBounds
{
    /// <summary>The window's first and last business day, or <c>null</c> when the period carries no first business day.</summary>
    internal static (DateOnly Start, DateOnly End)? Of(NumberingPeriod period)
    {
        ArgumentNullException.ThrowIfNull(period);

        // No first business day means there is no anchor to measure a window from.
        if (period.FirstBusinessDay is not { } start)
        {
            return null;
        }

        return period.Reset switch
        {
            // A daily counter's window is its own business day.
            NumberingResetPeriod.BusinessDay
                => (start, start),
            // Each window extends from the first business day rather than from the calendar month or year.
            NumberingResetPeriod.BusinessMonth
                => (start, start.AddMonths(1).AddDays(-1)),
            NumberingResetPeriod.BusinessYear or NumberingResetPeriod.FiscalYear
                => (start, start.AddYears(1).AddDays(-1)),
            _ => throw new InvalidOperationException(FormattableString.Invariant(
                $"Numbering reset rule {period.Reset} has no business-day range. A rule was added to {nameof(NumberingResetPeriod)} without one (CFG-NUM-004).")),
        };
    }
}
