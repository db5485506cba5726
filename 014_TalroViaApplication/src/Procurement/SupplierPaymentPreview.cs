using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// One line of the pay-supplier preview. <c>ClearsInFull</c> is decided here, where the bill's outstanding amount is
/// known.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record SupplierPaymentPreviewLine(BillBalance Bill, Money Applied, bool ClearsInFull);

/// <summary>
/// The outcome of a supplier payment: how it spreads over the bills, what is left over as an advance, and what is owed
/// before and after.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public sealed record SupplierPaymentPlanPreview(
    IReadOnlyList<SupplierPaymentPreviewLine> Lines, Money Allocated, Money Advance, Money OwedNow, Money OwedAfter,
    Money? CreditUsed = null)
{
    public Money CreditSettled => CreditUsed ?? Money.Zero(Allocated.Currency);

    public int ClearedCount => Lines.Count(line => line.ClearsInFull);

    public SupplierPaymentPreviewLine? Partial => Lines.FirstOrDefault(line => !line.ClearsInFull);

    public bool IsWholeAdvance => Lines.Count == 0 && Advance.ScaledUnits > 0;
}

/// <summary>
/// The consequence of paying a supplier, computed before the payment is confirmed. Supplier credit is settled first,
/// then the payment is allocated oldest-first over the chosen open bills (all open bills when none is chosen); what no
/// bill absorbs is an advance.
/// </summary>
[EditionFeature(Feature.Purchasing)]
public static class SupplierPaymentPreview
{
    /// <param name="credit">
    /// Supplier credit settled before any cash. <c>null</c> is «the supplier holds none».
    /// </param>
    public static SupplierPaymentPlanPreview For(
        IReadOnlyList<BillBalance> openBills, Money amount, IReadOnlyCollection<Guid>? chosen = null, Money? credit = null)
    {
        ArgumentNullException.ThrowIfNull(openBills);

        var currency = amount.Currency;
        var open = openBills.Where(bill => bill.IsOpen).ToList();
        var owedNow = Money.Zero(currency);

        foreach (var bill in open)
        {
            owedNow += bill.Outstanding;
        }

        // An empty or null choice means every open bill; ids that match no open bill are dropped
        // without an error.
        var pool = chosen is { Count: > 0 } choice ? open.Where(bill => choice.Contains(bill.BillUid)).ToList() : open;

        // The credit is allocated FIRST — it is what the supplier has ALREADY been paid. Only what it cannot clear
        // comes out of the cash amount.
        var booked = credit ?? Money.Zero(currency);
        // Credit and cash are allocated as one sum, so credit takes the oldest bills first.
        var plan = amount + booked;
        // A zero or negative sum never reaches the planner and allocates nothing.
        var fund = plan.ScaledUnits > 0
            ? AllocationPlanner.OldestFirst(pool, plan)
            : new AllocationPlan(Array.Empty<PaymentAllocation>(), Money.Zero(currency));

        // Credit is used only as far as the allocation reaches: credit 100 with 60 allocated uses
        // 60.
        var creditUsed = fund.Allocated < booked ? fund.Allocated : booked;
        // The cash nobody absorbs is the advance; amount 300, credit 100, allocated 250 gives 300
        // - 150 = 150.
        var cash = amount - (fund.Allocated - creditUsed);

        var by = open.ToDictionary(bill => bill.BillUid);

        var lines = new List<SupplierPaymentPreviewLine>();

        foreach (var line in fund.Lines)
        {
            // Every allocated bill comes from the open list, so this lookup finds it; BillUid must
            // be unique or ToDictionary throws.
            var bill = by[line.BillUid];

            lines.Add(new SupplierPaymentPreviewLine(bill, line.Amount, line.Amount >= bill.Outstanding));
        }

        // Withheld as null when no credit was used, so CreditSettled reports zero.
        return new SupplierPaymentPlanPreview(lines, fund.Allocated, cash, owedNow, owedNow - fund.Allocated,
            CreditUsed: creditUsed.ScaledUnits > 0 ? creditUsed : null);
    }
}
