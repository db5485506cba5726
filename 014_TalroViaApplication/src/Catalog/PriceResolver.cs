using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>
/// Resolves a line's unit price at sale time: an explicit manual-entry price wins over the stored
/// <see cref="Product.RetailPrice"/>; with neither, the verdict reports that no price is set.
/// Stateless — never stores a value on the product row itself. A resolved price carries its
/// product-level <see cref="Product.PriceIsTaxInclusive"/> through unchanged.
/// </summary>
public static class PriceResolver
{
    public static PriceResolution Resolve(Product? product, Money? manualPrice = null)
    {
        if (product == null)
        {
            // Tax-inclusive flag is false here only because there is no product to read it from.
            return new PriceResolution(PriceResolutionVerdict.UnknownProduct, default, false, PriceSource.NotApplicable);
        }

        // A manual price is used even when the product has a stored price, and even if it is zero.
        if (manualPrice is { } entered)
        {
            return new PriceResolution(
                PriceResolutionVerdict.Resolved,
                entered,
                product.PriceIsTaxInclusive,
                PriceSource.Typed);
        }

        // With no manual price and no stored price, the verdict is NoPriceSet; the amount is
        // default and must not be used as a price.
        if (product.RetailPrice is not { } stored)
        {
            return new PriceResolution(PriceResolutionVerdict.NoPriceSet, default, product.PriceIsTaxInclusive, PriceSource.NotApplicable);
        }

        return new PriceResolution(
            PriceResolutionVerdict.Resolved,
            stored,
            product.PriceIsTaxInclusive,
            PriceSource.UnitPrice);
    }
}
