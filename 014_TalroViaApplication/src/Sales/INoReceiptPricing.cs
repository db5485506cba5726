using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// What a product may be sold for to a person who is not holding a receipt, and what tax that
/// costs the day totals.
///
/// This is a seam because the facts are not on this machine: a till keeps only the latest
/// price list, so once a product has been repriced the earlier list price no longer exists
/// here.
/// </summary>
public interface INoReceiptPricing
{
    /// <summary>
    /// The price quoted for the product and pack level to the given customer.
    /// A product with no price yet has no precedent.
    /// </summary>
    NoReceiptQuote Quote(Guid productUid, Guid packLevelUid, Guid customerUid);

    /// <summary>The indicative tax on the given quantity at the given unit price.</summary>
    Money IndicativeTax(Guid productUid, Guid packLevelUid, Quantity quantity, Money unitPrice);
}
