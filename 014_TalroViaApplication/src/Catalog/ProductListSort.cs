/*
 * Sort keys for the product list; values are explicit and not in declaration order.
 */
namespace TalroVia.Application.Catalog;

public enum ProductListSort
{
    Name = 0,
    Price = 1,
    Created = 3,
    OnHand = 2,
    BestMatch = 4,
}
