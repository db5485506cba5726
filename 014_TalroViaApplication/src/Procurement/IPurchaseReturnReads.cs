using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The read side of the purchase-return ledger (sql/054). Read needs no editing permission — a user may
/// look at what has gone back without being able to send more back, though the screen normally shows the
/// two together.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Purchasing)]
public interface IPurchaseReturnReads
{
    /// <summary>
    /// The page of returns matching the query; read-only, so no editing permission is asked.
    /// </summary>
    PurchaseReturnListPage List(PurchaseReturnQuery query);
    /// <summary>
    /// One return in full, found by its uid alone.
    /// </summary>
    PurchaseReturnDetail Find(Guid returnUid);

    /// <summary>
    /// Bills of a supplier that still have goods eligible to go back, newest first.
    /// </summary>
    IReadOnlyList<ReturnableBillChoice> BillsOf(Guid supplierUid, int limit);
}
#pragma warning restore CA1040
