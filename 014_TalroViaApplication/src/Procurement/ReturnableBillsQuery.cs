namespace TalroVia.Application.Procurement;

using TalroVia.Core.Editions;

/// <summary>
/// Which supplier's returnable bills the page asks, and how many at most — backed by
/// <c>IPurchaseReturnReads.BillsOf</c>.
/// </summary>
/// <param name="SupplierUid">The supplier the return is against.</param>
/// <param name="Limit">The most bills on the choice list, the page's answer never unbounded.</param>
[EditionFeature(Feature.PurchaseReturns)]
public readonly record struct ReturnableBillsQuery(Guid SupplierUid, int Limit);
