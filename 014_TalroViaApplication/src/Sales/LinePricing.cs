using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Sales;

/// <summary>
/// What a product entry — manual or scanned — prices its line at, or why no line can be made of it.
/// </summary>
/// <param name="Quantity">What the line is raised for.</param>
/// <param name="UnitPrice">One unit's priced amount.</param>
/// <param name="PriceIsTaxInclusive">Which side of tax that amount is on.</param>
/// <param name="Verdict">Whether a line can be made at all, and why not.</param>
/// <param name="PackUid">The pack level the line was raised from, if any.</param>
public readonly record struct LinePricing(
    LinePricingVerdict Verdict,
    Quantity Quantity,
    Money UnitPrice,
    bool PriceIsTaxInclusive,
    Guid? PackUid = null);
