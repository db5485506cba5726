using System;
using TalroVia.Application.Inventory;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// The criteria of the products dashboard.
/// </summary>
/// <param name="SoldSince">The lower bound of last-sold days.</param>
/// <param name="ReadSales">Whether the sales figures are allowed.</param>
/// <param name="ReadCost">Whether the cost and margin are allowed.</param>
/// <param name="Stock">The current-stock picture to carry.</param>
public sealed record ProductsDashboardSearch(
    DateOnly From,
    DateOnly To,
    DateOnly SoldSince,
    bool ReadSales,
    bool ReadCost,
    StockListScope Stock,
    int Leaders);

/// <summary>
/// The sales of one product: its units, sales and pre-tax.
/// </summary>
public sealed record ProductSold(
    Guid ProductUid,
    string UnitName,
    int UnitPrecision,
    long QuantityScaled,
    Money Sales,
    Money Taxable);

/// <summary>
/// The returns of one product.
/// </summary>
public readonly record struct ProductReturned(
    Guid ProductUid,
    long QuantityScaled,
    Money Sales,
    Money Taxable);

/// <summary>
/// The credit for the returns of one product, and whether it is complete.
/// </summary>
public readonly record struct ProductReturnedCost(
    Guid ProductUid, Money Credit, bool Complete);

/// <summary>
/// The cost of the sold lines of one product, and whether it is complete.
/// </summary>
public readonly record struct ProductSoldCost(
    Guid ProductUid, Money Cost, bool Complete);

/// <summary>
/// The days of one product with a sale.
/// </summary>
public readonly record struct ProductSoldDay(
    Guid ProductUid, DateOnly Day, Money Sales);
