/*
 * Records for restored lots. A notice holds one product's old lot, reason and action, plus an
 * optional new lot and price or discount changes, and a review bundles the resulting basket, its
 * notices and the ToChoose lines.
 */
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

[EditionFeature(Feature.GoodsReceipt)]
public sealed record RestoredLotNotice(
    string ProductName,
    string OldLotNo,
    RestoredLotReason Reason,
    RestoredLotAction Action,
    string NewLotNo = "",
    bool PriceLowered = false,
    Money? Mrp = null,
    Money? Price = null,
    bool DiscountDropped = false);

[EditionFeature(Feature.GoodsReceipt)]
public sealed record RestoredLotReview(
    CartStateProjection Basket,
    IReadOnlyList<RestoredLotNotice> Notices,
    IReadOnlyList<CartLineInput> ToChoose);
