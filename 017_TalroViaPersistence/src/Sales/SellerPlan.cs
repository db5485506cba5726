using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Sales;

/// <summary>
/// Who sold a trade-in device to the shop, as planned before the sale's write: the bill it is recorded
/// against and the <c>trade_in_seller</c> row naming the customer, the supplier the customer stands as, and
/// the link between the two.
/// </summary>
[EditionFeature(Feature.TradeDevice)]
internal sealed record SellerPlan(
    Guid SellerRowUid,
    Guid BillUid,
    Guid CustomerUid,
    Guid SupplierUid,
    Guid? LinkUid);
