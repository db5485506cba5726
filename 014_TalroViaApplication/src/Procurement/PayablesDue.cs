using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What the till <b>owes</b> on supplier bills, over <c>PURCHASE_BILL</c> balances.
/// <i>Outstanding</i> = open bills (the unpaid balance, however they came to be open); <i>late</i> = overdue at
/// the given clock. Buckets are mutually exclusive (overdue &gt; due within 7 days &gt; the rest); an open bill
/// without a due date falls in the "due within 7 days" bucket. A paid bill contributes nothing.
/// Pure: the clock is passed in, nothing here reads one. Single home of the 7-day horizon.
/// </summary>
[EditionFeature(Feature.Procurement)]
public readonly record struct PayablesDue(
    Money YouOwe, int OpenCount,
    Money Late, int LateCount,
    Money DueThisWeek, int DueThisWeekCount,
    Money DueLater, int DueLaterCount)
{
    /// <summary>Roll the open <c>PURCHASE_BILL</c> balances up. <paramref name="currency"/> names the answer so an
    /// empty book still reads right. List-agnostic — the caller narrows the bills it passes in.</summary>
    public static PayablesDue Of(IEnumerable<BillBalance> bills, DateTimeOffset asOfUtc, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(bills);
        var youOwe = Money.Zero(currency);
        // All four sums start from the same zero in the passed currency, so an empty list still
        // yields zero amounts in that currency.
        var late = youOwe;
        var dueThisWeek = youOwe;
        var dueLater = youOwe;
        int openCount = 0, lateCount = 0, weekCount = 0, laterCount = 0;
        // The horizon is inclusive: a bill due exactly seven days from the clock still counts as
        // due this week, e.g. clock noon on the 1st puts noon on the 8th in this bucket.
        DateTimeOffset soon = asOfUtc.AddDays(7);
        foreach (var b in bills)
        {
            // Closed bills are skipped before any count, so they touch neither the total nor the
            // buckets.
            if (!b.IsOpen) continue;
            var amount = b.Outstanding;
            youOwe += amount;
            openCount++;

            // Overdue is tested first, so a bill past due never also lands in a date bucket; each
            // open bill adds to exactly one bucket.
            if (b.DaysOverdue(asOfUtc) > 0)
            {
                late += amount; lateCount++;
            }
            else if (b.DueAtUtc is not { } due || due <= soon)
            {
                dueThisWeek += amount; weekCount++;
            }
            else
            {
                dueLater += amount; laterCount++;
            }
        }
        return new PayablesDue(youOwe, openCount, late, lateCount, dueThisWeek, weekCount, dueLater, laterCount);
    }
}
