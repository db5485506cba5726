namespace TalroVia.Application.Procurement;

/// <summary>
/// Read access to what a supplier has been owed on. Posting a bill paid and the ageing of open
/// credit are both sums over collection applications, so the balance a customer already had of
/// "paid" cannot be decremented here.
/// </summary>
#pragma warning disable HAI002 // A narrowing store is the reason this section cannot delete a bill's history.
public interface IPurchaseBillStore
{
    /// <summary>The bill's total, everything paid against it, and which supplier it names.</summary>
    TalroVia.Domain.Procurement.BillBalance? Find(Guid billUid);

    /// <summary>A supplier's own open bills, oldest first - the short list a receipt can be allocated to.</summary>
    IReadOnlyList<TalroVia.Domain.Procurement.BillBalance> OpenBillsOf(Guid supplierUid, int limit);

    /// <summary>Every open bill due on or before the date, most overdue first. Includes supplier names.</summary>
    IReadOnlyList<DueBill> DueBy(DateTimeOffset asOfUtc, int limit);

    /// <summary>
    /// Every stored bill a query selects, in entry order, with its money already read. Where the store
    /// says "may have been paid", the bill's own record decides - the store is deliberately blind to
    /// collections since payment moved on, and an inconclusive read must never become a paid bill.
    /// </summary>
    IReadOnlyList<ListedBill> Matching(TalroVia.Domain.Procurement.BillQuery query, DateTimeOffset asOfUtc);

    /// <summary>The money a bill moved out, with everything already undone - or absent when nothing is saved under the uid.</summary>
    BillVoidFacts? VoidFactsOf(Guid billUid);
}
