/*
 * Product list display choices; AllRows is zero, so it is the default.
 */
namespace TalroVia.Application.Catalog;

public enum ProductListShow
{
    AllRows = 0,
    Grouped = 1,
    MainProductsOnly = 2,
}
