using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.Products;

/// <summary>One data row of the import grid, parsed into the canonical seed model.</summary>
/// <remarks>Name-keyed refs (Category, Brand, UnitCode, TaxGroup) stay raw; <see cref="ProductImportApplier"/>
/// resolves them against the live catalog.</remarks>
[EditionFeature(Feature.ProductImportExport)]
public sealed record ProductImportRow
{
    /// <summary>
    /// Kept so import errors can point back to the row in the spreadsheet.
    /// </summary>
    public int Line { get; init; }

    /// <summary>True when the row carries no product anchor of its own and only adds pack data to the
    /// preceding full row.</summary>
    public bool IsContinuation { get; init; }

    /// <summary>True when any pack cell (unit, factor, sell price, cost, sold/bought flags, defaults, barcode)
    /// carries a non-blank value.</summary>
    public bool HasPackData { get; init; }

    /// <summary>Every populated cell of this row, left to right (column A = index 0).</summary>
    public IReadOnlyList<string> RawCells { get; init; } = [];

    /// <summary>
    /// Blank strings here mean "leave unchanged" as well, since string fields default to empty
    /// rather than null.
    /// </summary>
    public string Name { get; init; } = string.Empty;
    public string ReceiptName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    /// <summary>Stock unit abbreviation.</summary>
    public string UnitCode { get; init; } = string.Empty;

    /// <summary>
    /// Nullable so a blank cell leaves the stored price unchanged; the other nullable number and
    /// flag fields below follow the same rule.
    /// </summary>
    public decimal? Price { get; init; }
    public bool? PriceTaxInclusive { get; init; }
    public decimal? Cost { get; init; }
    public decimal? MinSellingPrice { get; init; }
    /// <summary>
    /// An integer in basis points, so 100 stands for 1% and 2500 for a 25% markup.
    /// </summary>
    public int? MarkupBasisPoints { get; init; }
    public decimal? OpeningQuantity { get; init; }

    public string Sku { get; init; } = string.Empty;
    public string Barcode { get; init; } = string.Empty;
    public IReadOnlyList<string> BarcodesExtra { get; init; } = [];

    public ProductType? Type { get; init; }
    /// <summary>Name-keyed — left raw for the applier to resolve by name.</summary>
    public string Category { get; init; } = string.Empty;
    public string Brand { get; init; } = string.Empty;
    public string TaxGroup { get; init; } = string.Empty;
    public IReadOnlyList<string> Tags { get; init; } = [];

    public bool? IsWeighed { get; init; }
    public bool? IsLooseSaleAllowed { get; init; }
    public bool? PriceChangeAllowed { get; init; }
    public bool? DiscountProhibited { get; init; }
    public bool? IsFavourite { get; init; }
    public string TileColour { get; init; } = string.Empty;
    public string KitchenName { get; init; } = string.Empty;

    // Reorder policy and Returnable flag.
    public decimal? ReorderMinimum { get; init; }
    public decimal? ReorderPoint { get; init; }
    public decimal? ReorderQuantity { get; init; }
    public bool? ReturnableToSupplier { get; init; }

    // Batches. BatchTracked and ExpiryTracked stay nullable so re-import = leave unchanged.
    public bool? BatchTracked { get; init; }
    public bool? ExpiryTracked { get; init; }
    public int? ExpiryReturnDays { get; init; }
    public int? ExpiryDiscountDays { get; init; }
    public ExpiryAction? OnExpiry { get; init; }

    // Serial mandate. Nullable per the same contract as batches.
    public SerialCaptureMode? SerialCapture { get; init; }
    /// <summary>
    /// Nullable under the same leave-unchanged rule as SerialCapture above.
    /// </summary>
    public DeviceType? DeviceType { get; init; }

    // Warranty.
    public int? WarrantyMonths { get; init; }
    public string WarrantyTerms { get; init; } = string.Empty;

    // Medicine details.
    public string GenericName { get; init; } = string.Empty;
    public string SaltComposition { get; init; } = string.Empty;
    public string Strength { get; init; } = string.Empty;
    public string DosageForm { get; init; } = string.Empty;
    public string ShelfLocation { get; init; } = string.Empty;
    public string StorageConditions { get; init; } = string.Empty;
    public bool? Medicine { get; init; }

    /// <summary>
    /// Only the free-text medicine fields count here; ShelfLocation and the Medicine flag are left
    /// out, so a row with just those set returns false.
    /// </summary>
    public bool CarriesMedicineDetails =>
        !string.IsNullOrWhiteSpace(GenericName)
        || !string.IsNullOrWhiteSpace(SaltComposition)
        || !string.IsNullOrWhiteSpace(Strength)
        || !string.IsNullOrWhiteSpace(DosageForm)
        || !string.IsNullOrWhiteSpace(StorageConditions);

    /// <summary>
    /// Held apart from Price, so the price a row sets is not tied to this value.
    /// </summary>
    public decimal? Mrp { get; init; }
    public string Picture { get; init; } = string.Empty;
    public string ProductCode { get; init; } = string.Empty;

    // Pack unit.
    public string PackUnit { get; init; } = string.Empty;
    /// <summary>
    /// The number of stock units in one pack, so 12 makes each pack sell as 12 of UnitCode.
    /// </summary>
    public int? PackFactor { get; init; }
    public decimal? PackSellPrice { get; init; }
    public decimal? PackCost { get; init; }
    public bool? PackIsSold { get; init; }
    public bool? PackIsBought { get; init; }
    public bool? PackDefaultSell { get; init; }
    public bool? PackDefaultBuy { get; init; }
    public string PackBarcode { get; init; } = string.Empty;

    // Variants.
    public string ParentSku { get; init; } = string.Empty;
    /// <summary>
    /// Read together with ParentSku and VariantPairs; the three are carried raw and this record
    /// does not check them against each other.
    /// </summary>
    public string VariantKey { get; init; } = string.Empty;
    public IReadOnlyList<ImportVariantPair> VariantPairs { get; init; } = [];
}
