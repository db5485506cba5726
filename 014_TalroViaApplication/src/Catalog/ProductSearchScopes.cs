/*
 * Decides whether a product belongs to a search scope from its state, stock flag, serial flag and
 * variant flag. Any scope value not listed in the switch admits every product.
 */
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Catalog;

public static class ProductSearchScopes
{
    public static bool Admits(ProductSearchScope scope, Product product)
    {
        ArgumentNullException.ThrowIfNull(product);

        // Purchasable needs both the Active state and AffectsStock, while StockTracked ignores
        // state. SerialTrackedMain keeps only serial-tracked products that are not variants.
        return scope switch
        {
            ProductSearchScope.Sellable => product.State == ProductState.Active,
            ProductSearchScope.Purchasable => product.State == ProductState.Active && product.AffectsStock,
            ProductSearchScope.StockTracked => product.AffectsStock,
            ProductSearchScope.SerialTracked => product.SerialTracked,
            ProductSearchScope.SerialTrackedMain => product.SerialTracked && !product.IsVariant,
            _ => true,
        };
    }
}
