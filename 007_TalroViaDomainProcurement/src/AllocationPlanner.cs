using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Procurement;

/// <summary>
/// Earliest due bill first, then by business day, ties by document number so two planners agree on bills stamped in the same second.
/// A payment too large for what is open rolls the rest of itself, as supplier credit, rather than being refused.
/// </summary>
public static class AllocationPlanner
{
    /// <summary>
    /// A zero or negative amount touches no bill and returns itself as the advance. Bills with
    /// nothing outstanding are skipped, not listed at zero.
    /// </summary>
    public static AllocationPlan OldestFirst(IReadOnlyList<BillBalance> bills, Money amount)
    {
        ArgumentNullException.ThrowIfNull(bills);

        var remaining = amount;
        var lines = new List<PaymentAllocation>();

        foreach (var bill in Ordered(bills))
        {
            // Stop once the payment is spent, so no bill gets a zero-amount line.
            if (remaining.ScaledUnits <= 0)
            {
                break;
            }

            var outstanding = bill.Outstanding;
            if (outstanding.ScaledUnits <= 0)
            {
                continue;
            }

            // Takes the smaller of the two, e.g. 300 outstanding against 120 remaining puts 120 on
            // the bill and leaves 0.
            var portion = outstanding < remaining ? outstanding : remaining;
            lines.Add(new PaymentAllocation(bill.BillUid, portion));
            remaining -= portion;
        }

        // Whatever no open bill could absorb becomes the advance; it is never negative here
        // because each portion is at most remaining.
        return new AllocationPlan(lines, remaining);
    }

    /// <summary>
    /// Splits each line into the part the given credit covers and the part left over.
    /// </summary>
    public static (IReadOnlyList<PaymentAllocation> Debt, IReadOnlyList<PaymentAllocation> Credit) CreditFirst(
        IReadOnlyList<PaymentAllocation> lines,
        Money credit)
    {
        // Each input line lands whole in debt, whole in excess, or split across both with the two
        // parts summing to its amount.
        ArgumentNullException.ThrowIfNull(lines);

        var debt = new List<PaymentAllocation>();
        var excess = new List<PaymentAllocation>();
        var remaining = credit;

        foreach (var each in lines)
        {
            // e.g. credit 50 against lines of 30 and 40 gives debt 30 and 20, excess 0 and 20.
            var settled = remaining.ScaledUnits <= 0 ? Money.Zero(each.Amount.Currency) : each.Amount < remaining ? each.Amount : remaining;

            if (settled.ScaledUnits > 0)
            {
                debt.Add(new PaymentAllocation(each.BillUid, settled));
                remaining -= settled;
            }

            // Zero-amount input lines produce nothing in either list.
            var spare = each.Amount - settled;
            if (spare.ScaledUnits > 0)
            {
                excess.Add(new PaymentAllocation(each.BillUid, spare));
            }
        }

        return (debt, excess);
    }

    /// <summary>The order bills are allocated in.</summary>
    public static IEnumerable<BillBalance> Ordered(IReadOnlyList<BillBalance> bills)
    {
        ArgumentNullException.ThrowIfNull(bills);

        // Bills with no due date sort after every dated bill; ordinal comparison keeps the
        // tiebreak independent of culture.
        return bills
            .OrderBy(static bill => bill.DueAtUtc ?? DateTimeOffset.MaxValue)
            .ThenBy(static bill => bill.BusinessDay)
            .ThenBy(static bill => bill.DocumentNumber, StringComparer.Ordinal);
    }
}
