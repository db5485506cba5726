using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>The SalesHours slice of the sales family.</summary>
[EditionFeature(Feature.CoreTill)]
public static class SalesHours
{
    /// <summary>
    /// The run of hours starting just after the longest gap in trade, wrapping
    /// past midnight; hours inside the run are returned in clock order.
    /// </summary>
    public static IReadOnlyList<int> Sequence(IEnumerable<int> present)
    {
        // Duplicates are dropped and the hours are sorted before the gaps are measured. No hours
        // gives an empty run.
        var hours = present.Distinct().Order().ToArray();
        if (hours.Length == 0)
        {
            return [];
        }

        var bestStart = -1;
        var bestGap = hours[0];
        // bestStart holds the longest gap length seen so far and bestGap holds the hour that
        // follows it. The strict `>` means the earliest of equal gaps wins.
        for (var index = 0; index < hours.Length; index++)
        {
            var next = hours[(index + 1) % hours.Length];
            // This is the clock distance to the next present hour, wrapping past midnight.
            // Subtracting one gives the idle hours between them. A single hour gives distance
            // zero, which is counted as 23 idle hours.
            var gap = ((next - hours[index]) % 24 + 24) % 24;
            gap = gap == 0 ? 23 : gap - 1;
            if (gap > bestStart)
            {
                bestStart = gap;
                bestGap = next;
            }
        }

        // Start after the longest break, wrapping; every walked hour lies in
        // the trade day, so the emitted sequence is already in clock order.
        var from = (bestGap + 23 - bestStart) % 24;
        var sequence = new List<int>();
        var hour = bestGap;
        while (true)
        {
            sequence.Add(hour);
            if (hour == from)
            {
                break;
            }

            hour = (hour + 1) % 24;
        }

        return sequence;
    }
}
