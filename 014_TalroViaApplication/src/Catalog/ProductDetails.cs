using TalroVia.Core.Monetary;

namespace TalroVia.Application.Catalog;

/// <summary>
/// A product rendered as the dialog sees it — flat for a simple product or a
/// child, with a <see cref="Options"/> grid when the template is configured.
/// Generic on purpose: the same bundle serves any item; medicine fields arrive
/// as a nested, optional section rather than being baked in.
/// </summary>
public sealed record ProductDetails
{
    public required Guid ProductUid { get; init; }
    public required Guid HeadingUid { get; init; }
    /// <summary>
    /// Name holds every option word, so display code can use it alone without joining OptionWords.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// The name cut into the template's ordered words — first word first, so
    /// an option chip and the heading read in template order. (Display only:
    /// every word lives inside <see cref="Name"/>.)
    /// </summary>
    public IReadOnlyList<string> OptionWords { get; init; } = Array.Empty<string>();

    /// <summary>True when this row is an option child, not a standalone product.</summary>
    public bool IsOption { get; init; }

    /// <summary>True when this product is a parent carrying configured option words.</summary>
    public bool HasOptions { get; init; }

    /// <summary>True when archived — still shown, flagged.</summary>
    public bool IsArchived { get; init; }

    /// <summary>
    /// An opaque hash of this product's picture. Null when there is no picture.
    /// </summary>
    public string? PictureHash { get; init; }

    public string Brand { get; init; } = string.Empty;

    /// <summary>
    /// The full category path, root first.
    /// </summary>
    public IReadOnlyList<string> CategoryPath { get; init; } = Array.Empty<string>();

    public string Sku { get; init; } = string.Empty;
    public string UnitCode { get; init; } = string.Empty;
    public string UnitName { get; init; } = string.Empty;
    public string UnitAbbreviation { get; init; } = string.Empty;
    public bool IsLotTracked { get; init; }
    public bool IsSerialTracked { get; init; }

    // Prices — a span when the options differ per row, a single point when
    // they don't.
    public Money? PriceFrom { get; init; }
    /// <summary>
    /// When the options do not differ per row, this holds the same point as PriceFrom, so the two
    /// bounds can be equal.
    /// </summary>
    public Money? PriceTo { get; init; }
    public Money? MrpFrom { get; init; }
    public Money? MrpTo { get; init; }
    /// <summary>
    /// WithoutCost nulls both cost bounds, so a null here can mean withheld rather than unknown.
    /// Check ShowsCost before reading it as missing.
    /// </summary>
    public Money? CostFrom { get; init; }
    public Money? CostTo { get; init; }
    /// <summary>
    /// The minimum price is treated as cost data. WithoutCost clears it along with CostFrom and
    /// CostTo, so a cost-scoped view never shows a floor price.
    /// </summary>
    public Money? MinPriceFrom { get; init; }
    public Money? MinPriceTo { get; init; }

    /// <summary>The unit the prices above are quoted in.</summary>
    public string PriceUnitName { get; init; } = string.Empty;

    // Stock per place, with the total and its value.
    public IReadOnlyList<ProductPlaceStock> Places { get; init; } = Array.Empty<ProductPlaceStock>();
    public decimal TotalStock { get; init; }
    /// <summary>
    /// This value is stripped by WithoutCost, while TotalStock and each place's stock are kept.
    /// </summary>
    public Money? StockValue { get; init; }

    /// <summary>The options grid — present only for a product with options.</summary>
    public ProductOptionsGrid? Options { get; init; }

    public IReadOnlyList<ProductBarcodeDetail> Barcodes { get; init; } = Array.Empty<ProductBarcodeDetail>();
    /// <summary>
    /// This is set on its own and not derived from Barcodes. Nothing here keeps the two in step.
    /// </summary>
    public int BarcodeCount { get; init; }

    /// <summary>Supplier link — present only when one is recorded.</summary>
    public ProductSupplierDetail? Supplier { get; init; }

    /// <summary>Medicine attributes — null when the product has none recorded.</summary>
    public ProductMedicineDetails? Medicine { get; init; }

    /// <summary>Pack sizes — empty when none are recorded.</summary>
    public IReadOnlyList<ProductPackDetail> Packs { get; init; } = Array.Empty<ProductPackDetail>();

    /// <summary>Batches — empty for a product with no lots.</summary>
    public IReadOnlyList<ProductLotDetail> Lots { get; init; } = Array.Empty<ProductLotDetail>();
    /// <summary>
    /// WithoutCost copies the lot count and the totals below unchanged; only each lot's Cost is
    /// cleared.
    /// </summary>
    public int LotCount { get; init; }
    public decimal LotsOnHand { get; init; }
    public decimal LotsSellable { get; init; }

    /// <summary>Alternative-unit conversions — empty when none are defined.</summary>
    public IReadOnlyList<ProductUnitDetail> Units { get; init; } = Array.Empty<ProductUnitDetail>();
    /// <summary>
    /// Like LotCount, this is kept apart from the Units list. WithoutCost rebuilds the list with
    /// the same length, so the count still matches whatever it matched before.
    /// </summary>
    public int UnitCount { get; init; }

    /// <summary>
    /// True when cost is shown. When false, cost was withheld, so cost rows
    /// must read as withheld, never as a genuine zero.
    /// </summary>
    public bool ShowsCost { get; init; }

    /// <summary>
    /// A copy with every cost value stripped — the cost-scoped view.
    /// </summary>
    public ProductDetails WithoutCost() => this with
    {
        ShowsCost = false,
        StockValue = null,
        CostFrom = null,
        CostTo = null,
        MinPriceFrom = null,
        MinPriceTo = null,
        Supplier = Supplier is null ? null : Supplier with { AgreedCost = null },
        Packs = [.. Packs.Select(pack => pack with { Cost = null })],
        Lots = [.. Lots.Select(lot => lot with { Cost = null })],
        Units = [.. Units.Select(unit => unit with { Cost = null })],
    };
}
