using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Catalog;

/// <summary>One product as a group sees it.</summary>
/// <remarks>
/// <para>
/// <see cref="Retail"/> and <see cref="Price"/> are listed side by side;
/// <see cref="Source"/> says where <see cref="Price"/> came from.
/// <see cref="Minimum"/> is the floor, and <see cref="HeldAtMinimum"/> tells whether
/// the price is being held at it.
/// </para>
/// </remarks>
[EditionFeature(Feature.StockKeeping)]
public sealed record GroupPriceRow(
    Guid ProductUid,
    string Name,
    string Sku,
    Money? Retail,
    Money? Price,
    GroupPriceSource Source,
    bool HeldAtMinimum,
    Money? SetPrice,
    Money? Minimum,
    bool PriceIsTaxInclusive,
    Money? Mrp = null,
    IReadOnlyList<TaxRate>? TaxRates = null);
