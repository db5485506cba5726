/*
 * Six product search scopes, with All at zero as the default.
 */
namespace TalroVia.Application.Catalog;

public enum ProductSearchScope
{
    All = 0,
    Sellable = 1,
    Purchasable = 2,
    StockTracked = 3,
    SerialTracked = 4,
    SerialTrackedMain = 5,
}
