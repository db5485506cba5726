using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>The bills screen's reads. Each names the actor, so the caller decides what the result may leave the application boundary as.</summary>
[EditionFeature(Feature.PurchaseBookkeeping)]
public interface IPurchaseBillReads
{
    /// <summary>One page of bills. Totals cover the whole match, not the page.</summary>
    PurchaseBillListPage List(PurchaseBillQuery query);

    /// <summary>A bill read whole, or null when no readable bill is named. Valid, question permission needed. Money integral, date-only as <c>YYYY-MM-DD</c>.</summary>
    PurchaseBillDetail? Find(Guid billUid, DateTimeOffset asOfUtc);

    /// <summary>Open bills with amounts and overdue, or one page of every bill. Money integral, date-only as <c>YYYY-MM-DD</c>.</summary>
    BillsToPay Due(BillsToPayQuery query);

    /// <summary>
    /// The printable lines of each named bill, present only where the viewer is permitted to read them.
    /// The question permission does not imply the contents.
    /// </summary>
    IReadOnlyDictionary<Guid, PurchaseBillItems> ItemsOf(IReadOnlyList<Guid> billUids);
}
