using System.Collections.Generic;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>One uniform request to add a line to the cart, whatever produced it — a catalogue
/// product, a scanned barcode, a tapped tile, a selected variant, a restaurant modifier.</summary>
/// <param name="ProductUid">The catalogue product, or <see langword="null"/> for a non-catalogue line.</param>
/// <param name="AffectsStock">Whether the line decrements stock when its sale finalises. Ignored
/// when <paramref name="ProductUid"/> is <see langword="null"/> (a non-catalogue line never does).</param>
public readonly record struct CartEntryRequest(
    Guid? ProductUid,
    string Description,
    string Sku,
    Quantity Quantity,
    Money UnitPrice,
    bool PriceIsTaxInclusive,
    bool MergeWithMatchingLine,
    bool AffectsStock)
{
    /// <summary>
    /// Backing field for TaxComponentRates; kept nullable because a default-constructed record
    /// struct cannot run initialisers, so null here means no component rates were given.
    /// </summary>
    private readonly IReadOnlyList<TaxRate>? taxComponentRates;

    /// <summary>The User who may approve negative stock, when sales settings allow override.</summary>
    public Guid? NegativeStockApprovedBy { get; init; }

    /// <summary>The selected FEFO batch, if the caller already resolved it.</summary>
    public Guid? BatchUid { get; init; }

    /// <summary>The selected batch number when the caller cannot carry <see cref="BatchUid"/>.</summary>
    public string BatchNo { get; init; } = string.Empty;

    /// <summary>The selected serial, when the caller already resolved it.</summary>
    public Guid? SerialUid { get; init; }

    /// <summary>The selected serial number when the caller cannot carry <see cref="SerialUid"/>.</summary>
    public string SerialNo { get; init; } = string.Empty;

    /// <summary>Optional second mobile IMEI.</summary>
    public string Imei2 { get; init; } = string.Empty;

    /// <summary>Optional warranty period.</summary>
    public int? WarrantyMonths { get; init; }

    /// <summary>Cached product image identity.</summary>
    public string ImageHash { get; init; } = string.Empty;

    /// <summary>Cached quick-sell tile colour.</summary>
    public string TileColour { get; init; } = string.Empty;

    /// <summary>A promotional discount to be applied.</summary>
    public LinePromotion? Promotion { get; init; }

    /// <summary>Tax-inclusive price floor.</summary>
    public Money? MinimumUnitPrice { get; init; }

    /// <summary>Immutable price-lock copied from the catalogue.</summary>
    public bool DiscountProhibited { get; init; }

    /// <summary>The shelf price printed on the item's label. Left null, the line carries no label
    /// figure at all. <see cref="UnitPrice"/> rather than this figure is what's charged either way.</summary>
    public Money? Mrp { get; init; }

    /// <summary>Copied mobile IMEI and warranty metadata.</summary>
    public LineDevice? Device { get; init; }

    /// <summary>Where <see cref="UnitPrice"/> came from: a catalogue list price, a set variant
    /// price, or a keyed entry. Defaults to <see cref="PriceSource.PosSalePrice"/> — an ordinary
    /// keyed line; the entry points priced from the catalogue or from a variant pass theirs
    /// explicitly.</summary>
    public PriceSource PriceSource { get; init; } = PriceSource.PosSalePrice;

    /// <summary>Whether the cashier recorded a note for the line.</summary>
    public bool HasNote { get; init; }

    /// <summary>Whether the line has been marked fired on the line screen.</summary>
    public bool Fired { get; init; }

    /// <summary>When the cashier marked it fired — <see cref="Fired"/>'s own UTC timestamp at
    /// the moment it was switched on.</summary>
    public DateTimeOffset? FiredAtUtc { get; init; }

    /// <summary>Optional inclusive tax component rates, such as CGST and SGST; never null.</summary>
    public IReadOnlyList<TaxRate> TaxComponentRates
    {
        // A default struct or one built without an initialiser leaves the field null, so the
        // getter substitutes an empty list and callers never see null.
        get => taxComponentRates ?? [];
        // Null passed here is stored as is and read back as an empty list, so assigning null and
        // assigning an empty list behave the same.
        init => taxComponentRates = value;
    }
}
