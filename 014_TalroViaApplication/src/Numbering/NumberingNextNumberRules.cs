using System;

using TalroVia.Core.Numbering;

namespace TalroVia.Application.Numbering;

/// <summary>
/// Rules for setting a series' next number beside the business day the server is in.
/// </summary>
public static class NumberingNextNumberRules
{
    /// <summary>
    /// Whether a stored counter is literally at the current line, belongs to a different reset kind, or — when the business day
    /// has left that line behind — whether the current period did not begin after the line stored on the counter.
    /// </summary>
    /// <param name="stored">The row the ledger has on the series' designator.</param>
    /// <param name="current">The line the business day is in right now.</param>
    public static bool Binds(NumberingCounter stored, NumberingPeriod current)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(current);

        // A counter in the same period, or under a different reset kind, always binds.
        if (stored.Period == current || stored.Period.Reset != current.Reset)
        {
            return true;
        }

        // It stops binding only when both periods carry a first business day and the current one
        // starts later; a missing day on either side keeps it binding.
        return !(stored.Period.FirstBusinessDay.HasValue && current.FirstBusinessDay is { } day && day > stored.Period.FirstBusinessDay.Value);
    }
}
