using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Sales;

/// <summary>The resolved pack price for a batched group: tier-resolved retail, the Merchandise →
/// Catalog set price, the minimum-price floor, and whether an explicit pack price is tax-inclusive</summary>
/// <param name="Retail">The display/cart price, tier-resolved</param>
/// <param name="SetPrice">The Merchandise → Catalog staff set price, or <c>null</c></param>
/// <param name="Minimum">The minimum-price floor</param>
/// <param name="PriceIsTaxInclusive">Declared origin of the explicit pack price, or <c>null</c></param>
public readonly record struct CartGroupPrice(Money? Retail, Money? SetPrice, Money? Minimum, bool? PriceIsTaxInclusive = null);

/// <summary>
/// The result of one cart entry attempt: a stock verdict plus the available pack breakdown, and the
/// MRP and minimum-price notices when they apply
/// </summary>
public readonly record struct CartEntryResult(
    CartEntryVerdict Verdict,
    int LineIndex,
    Quantity? AvailableQuantity = null,
    Quantity? RequiredQuantity = null,
    PackBreakdownResult? AvailableBreakdown = null)
{
    /// <summary>The MRP notice when the ceiling applied, or <c>null</c></summary>
    public MrpNotice? Capped { get; init; }

    /// <summary>The minimum-price notice, or <c>null</c></summary>
    public MinimumPriceNotice? PriceHeld { get; init; }

    /// <summary>True when the product is on the cart: a new line, or added to the line already there</summary>
    public bool Added => Verdict is CartEntryVerdict.Appended or CartEntryVerdict.Merged;
}
