using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>How a typed category reads.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditCategoryTextKind
{
    /// <summary>
    /// Empty is 0, so a default reads as no category typed.
    /// </summary>
    Empty = 0,
    Existing,
    New,
    Refused,
}

/// <summary>The columns of the bulk edit grid.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditColumn
{
    /// <summary>
    /// Values are grouped in blocks of ten (basics 1, 10, prices 20, 30, stock 40, supplier 50,
    /// medicine 60, tracking 70, derived 90). Insert new columns inside their block so later values
    /// keep their numbers.
    /// </summary>
    Name = 1,
    ReceiptName,
    Sku,
    Description,
    ShelfLocation,
    Category = 10,
    Brand,
    Unit,
    Status,
    SalePrice = 20,
    Cost,
    MinPrice,
    Mrp,
    PriceIncludesTax,
    TaxGroup,
    NoDiscount,
    PriceChangeAllowed,
    GroupPrice = 30,
    PackPrice,
    PackSize,
    OnHand = 40,
    WarnAt,
    ReorderAt,
    ReorderQuantity,
    PackStock,
    PreferredSupplier = 50,
    SupplierCode,
    AgreedCost,
    GenericName = 60,
    SaltComposition,
    Strength,
    DosageForm,
    StorageConditions,
    Medicine,
    BatchTracked = 70,
    ExpiryTracked,
    /// <summary>
    /// Markup through Kind run 90 to 95. The derived figures sit with Barcode and Kind in this
    /// block.
    /// </summary>
    Markup = 90,
    Barcode,
    AverageCost,
    StockValue,
    Profit,
    Kind,
}

/// <summary>The column groups of the bulk edit grid.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditColumnGroup
{
    Basics = 1,
    Prices,
    PriceLists,
    Stock,
    Supplier,
    Medicine,
    Tracking,
    Packs,
}

/// <summary>Why a bulk edit cell cannot be changed.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditLockReason
{
    /// <summary>
    /// None is 0, so a default cell is not locked.
    /// </summary>
    None = 0,
    NoPermission,
    FamilySumOfOptions,
    SetOnEachOption,
    StockHasMoved,
    PackLevelsExist,
    DeviceTracked,
    NotStocked,
    Derived,
    ClientComputer,
    NoSuchPack,
    PackInUse,
    TrackedByLot,
    VariantNameComposed,
}

/// <summary>What kind of value a bulk edit column holds.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditValueKind
{
    Text = 1,
    Money,
    Quantity,
    Reference,
    Code,
    Flag,
    State,
    Percent,
}
