using System.Collections.Generic;

namespace TalroVia.Application.Sales;

using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Sales;

/// <summary>
/// The request to add a line to the cart: the product, the quantity, and the pricing, tax, batch,
/// serial and device details the line carries.
/// </summary>
public sealed record CartAddRequest
{
    public required Guid ProductUid { get; init; }

    public required string ProductName { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, as do the other text fields here.
    /// </summary>
    public string Sku { get; init; } = string.Empty;

    public required Quantity Quantity { get; init; }

    /// <summary>The unit price for the line, or null when no price was given.</summary>
    public Money? UnitPrice { get; init; }

    /// <summary>True when <see cref="UnitPrice"/> includes tax. False for an ex-tax rate.</summary>
    public bool PriceIsTaxInclusive { get; init; }

    /// <summary>The per-unit tax rates of the product (empty = untaxed).</summary>
    public IReadOnlyList<TaxRate> TaxComponentRates { get; init; } = [];

    /// <summary>True when the catalogue product carries a note.</summary>
    public bool HasNote { get; init; }

    /// <summary>
    /// Defaults to NotApplicable until a price source is set.
    /// </summary>
    public PriceSource PriceSource { get; init; } = PriceSource.NotApplicable;

    public bool Fired { get; init; }

    public DateTimeOffset? FiredAtUtc { get; init; }

    public bool DiscountProhibited { get; init; }

    /// <summary>The batch the line is taken from, or null when none was named.</summary>
    public Guid? BatchUid { get; init; }

    public string BatchNo { get; init; } = string.Empty;

    /// <summary>The serialised device the line sells, or null when none was resolved.</summary>
    public Guid? SerialUid { get; init; }

    public string SerialNo { get; init; } = string.Empty;

    public string Imei2 { get; init; } = string.Empty;

    /// <summary>
    /// Null when no warranty length was given.
    /// </summary>
    public int? WarrantyMonths { get; init; }

    /// <summary>The catalogue image's hash.</summary>
    public string ImageHash { get; init; } = string.Empty;

    public string TileColour { get; init; } = string.Empty;

    /// <summary>The promotion applied to the line, if any.</summary>
    public LinePromotion? Promotion { get; init; }

    /// <summary>The catalogue product's minimum selling price, or null when none is known.</summary>
    public Money? MinimumUnitPrice { get; init; }

    /// <summary>The manufacturer's printed price, or null when none is known.</summary>
    public Money? Mrp { get; init; }

    /// <summary>The tracked device this line sells, when one is being taken.</summary>
    public LineDevice? Device { get; init; }

    /// <summary>
    /// Defaults to true, so a request built without this field affects stock.
    /// </summary>
    public bool AffectsStock { get; init; } = true;

    /// <summary>
    /// Builds a request from the catalogue product's own price, tax mode, stock flag, discount ban
    /// and printed price; every other optional field stays at its default.
    /// </summary>
    public static CartAddRequest ForProduct(Product product, Quantity quantity)
    {
        // A null product throws here, before any field is read.
        ArgumentNullException.ThrowIfNull(product);
        return new CartAddRequest
        {
            ProductUid = product.Uid,
            ProductName = product.Name,
            Sku = product.Sku,
            Quantity = quantity,
            UnitPrice = product.RetailPrice,
            PriceIsTaxInclusive = product.PriceIsTaxInclusive,
            AffectsStock = product.AffectsStock,
            DiscountProhibited = product.DiscountProhibited,
            Mrp = product.Mrp,
        };
    }

    /// <summary>
    /// Null when no approval for going below stock was recorded.
    /// </summary>
    public Guid? NegativeStockApprovedBy { get; init; }
}
