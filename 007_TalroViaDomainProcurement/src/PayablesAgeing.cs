using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// Vendor payables ageing: the unsettled bills sorted into age buckets.
///
/// <para>The bills are aged to a caller-chosen instant, so re-running last
/// month's ageing shows last month's bills.  The buckets are counted and
/// summed, and the outstanding amounts are never clamped.</para>
///
/// <para>The boundaries are configurable and the pure core takes them.
/// This product ships 30/60/90.</para>
/// </summary>
public static class PayablesAgeing
{
    /// 30/60/90, the buckets this product ages vendor bills by.
    public const string ShippedBuckets = "30|60|90";

    /// How a configured string becomes boundaries: split on <c>|</c>,
    /// keep the distinct positive integers, sorted; an empty or
    /// unparseable string is the shipped defaults, never an error.
    public static IReadOnlyList<int> Boundaries(string configured)
    {
        List<int> parsed = [];
        foreach (var part in (configured ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // NumberStyles.None rejects signs, spaces and separators, so "+30" or "1,000" are
            // dropped rather than read.
            if (int.TryParse(part, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out int days) && days > 0
                    && !parsed.Contains(days)) parsed.Add(days);
        }
        parsed.Sort();
        // Sorting here is what lets SlotOf stop at the first boundary not below the age. An input
        // like "90|x|30|30|-5" gives [30, 90]; with nothing usable, the shipped string is parsed
        // instead, which always yields a list.
        return parsed.Count > 0 ? parsed : Boundaries(ShippedBuckets);
    }

    /// <summary>
    /// The unsettled bills sorted into age buckets at <paramref name="asOfUtc"/>,
    /// in <paramref name="currency"/> (which sets the bucket zero and types
    /// the sums).  Bills that are not open are skipped: nothing owed,
    /// nothing aged.
    /// </summary>
    public static IReadOnlyList<AgeingBucket> Of(
        IReadOnlyList<BillBalance> bills, IReadOnlyList<int> boundaries,
        DateTimeOffset asOfUtc, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(boundaries);
        return Fold(bills.Where(bill => bill.IsOpen)
                         .Select(bill => (bill.DaysOverdue(asOfUtc), bill.Outstanding)), boundaries, currency);
    }

    /// <summary>
    /// The shared fold behind <see cref="Of"/>: each aged amount is counted
    /// and summed into its bucket.  The first bucket is "not yet overdue"
    /// (0), then one bucket per boundary, then the open tail.
    /// </summary>
    public static IReadOnlyList<AgeingBucket> Fold(
        IEnumerable<(int DaysOverdue, Money Outstanding)> aged,
        IReadOnlyList<int> boundaries, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(aged);
        ArgumentNullException.ThrowIfNull(boundaries);

        // Two more slots than boundaries: slot 0 for not overdue and a last slot for the open tail
        // past the highest boundary.
        var amounts = new Money[boundaries.Count + 2];
        var counts = new int[boundaries.Count + 2];
        // Every bucket starts at zero in the given currency, so an empty bucket still has a typed
        // amount and the sums never start from a default.
        for (var index = 0; index < amounts.Length; index++) amounts[index] = Money.Zero(currency);
        foreach (var (daysOverdue, outstanding) in aged)
        {
            var slot = SlotOf(daysOverdue, boundaries);
            amounts[slot] += outstanding;
            counts[slot]++;
        }

        var buckets = new List<AgeingBucket>(amounts.Length);
        for (var index = 0; index < amounts.Length; index++)
        {
            // With 30/60/90 the bucket starts are 0, 1, 31, 61, 91, each one past the previous
            // boundary.
            var from = index switch { 0 => 0, 1 => 1, _ => boundaries[index - 2] + 1 };
            // Bucket ends are 0, 30, 60, 90 and then null for the open tail, so the last label
            // reads "91+".
            var to = index == 0 ? (int?)0 : index - 1 < boundaries.Count ? boundaries[index - 1] : null;
            buckets.Add(new AgeingBucket(LabelOf(index, from, to), from, to, amounts[index], counts[index]));
        }
        return buckets;
    }

    /// Which slot a bill's age falls in.  An age equal to a boundary falls
    /// in that boundary's bucket, and nothing overdue is its own slot.
    public static int SlotOf(int daysOverdue, IReadOnlyList<int> boundaries)
    {
        // Zero or negative days, meaning due today or not yet due, all land in the "not overdue"
        // slot.
        if (daysOverdue <= 0) return 0;
        for (var index = 0; index < boundaries.Count; index++)
            if (daysOverdue <= boundaries[index]) return index + 1;
        return boundaries.Count + 1;
    }

    private static string LabelOf(int index, int from, int? to) => index switch
    {
        0 => string.Empty,
        _ when to is { } edge => System.FormattableString.Invariant($"{from}–{edge}"),
        _ => System.FormattableString.Invariant($"{from}+"),
    };
}
