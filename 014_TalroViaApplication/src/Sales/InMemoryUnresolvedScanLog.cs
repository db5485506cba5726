namespace TalroVia.Application.Sales;

/// <summary>
/// An in-process unresolved-scan log: bounded, and counting each code once.
/// </summary>
/// <remarks>
/// Repeats are COUNTED, not stored again and again — a worn cashier scanning one
/// faulty label sixty times in a morning must read as one problem scanned sixty
/// times, not sixty rows drowning everything else in the log.
/// </remarks>
public sealed class InMemoryUnresolvedScanLog : IUnresolvedScanLog
{
    /// <summary>
    /// Distinct codes held at once before the oldest is dropped.
    /// </summary>
    /// <remarks>
    /// Bounded because a day's scanning is unbounded and this runs as long as the till.
    /// </remarks>
    public const int Capacity = 500;

    private readonly Dictionary<string, UnresolvedScanTally> tallies = new(StringComparer.Ordinal);
    private readonly Queue<string> order = [];

    /// <inheritdoc />
    public void Record(string code, BarcodeOrigin origin)
    {
        // Null or empty codes are ignored rather than thrown on, since the log must never disturb
        // the scan.
        if (string.IsNullOrEmpty(code))
        {
            return;
        }

        if (tallies.TryGetValue(code, out var seen))
        {
            // A repeat only bumps the count; the origin stays as first seen, and it does not move
            // the code in the eviction order.
            tallies[code] = seen with { Count = seen.Count + 1 };
            return;
        }

        // Eviction is by first arrival, not by last scan, so a code scanned often but long ago can
        // still be the one dropped.
        while (order.Count >= Capacity)
        {
            tallies.Remove(order.Dequeue());
        }

        tallies[code] = new UnresolvedScanTally(code, origin, 1);
        order.Enqueue(code);
    }

    /// <summary>The codes held, most often scanned first.</summary>
    public IReadOnlyList<UnresolvedScanTally> Tallies()
    {
        List<UnresolvedScanTally> cells =
        [
            .. tallies.Values
                .OrderByDescending(tally => tally.Count)
                .ThenBy(tally => tally.Code, StringComparer.Ordinal),
        ];
        return cells.AsReadOnly();
    }
}
