/*
 * Stock filters for product lists; Any is zero and so the default.
 */
namespace TalroVia.Application.Catalog;

public enum ProductStockFilter
{
    Any = 0,
    InStock = 1,
    Low = 2,
    Out = 3,
}
