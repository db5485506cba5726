/*
 * Holds an item's name, unit price, piece count, and whether to create a product.
 */
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

public readonly record struct OtherItemRequest(
    string Name, Money UnitPrice, long Pieces, bool CreateProduct);
