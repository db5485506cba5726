/*
 * Kinds of product list row; Product is zero, so it is the default.
 */
namespace TalroVia.Application.Catalog;

public enum ProductListRowKind
{
    Product = 0,
    ShowAllOptions = 1,
}
