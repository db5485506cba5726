using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>What a carton cell in the bulk create sheet reads as.</summary>
[EditionFeature(Feature.JsonImportExport)]
internal enum BulkCreateCartonState
{
    /// <summary>
    /// Starts at 1. Pieces is the only state holding a usable carton count.
    /// </summary>
    Empty = 1,
    Unreadable,
    /// <summary>
    /// This matches the CartonNeedsBox problem: a carton size needs a box size to count against.
    /// </summary>
    NeedsBox,
    OutOfRange,
    Pieces,
}

/// <summary>What a bulk create cell holds.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateCellKind
{
    /// <summary>
    /// Text through Percent run 1 to 7. Options is pinned at 9, so 8 is unused and adding a kind
    /// will not shift Options.
    /// </summary>
    Text = 1,
    Code,
    Amount,
    Quantity,
    WholeNumber,
    Tick,
    Percent,
    Options = 9,
}

/// <summary>How serious a mark on a bulk create cell is.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateCellSeverity
{
    /// <summary>
    /// New marks a value that will be created, such as a new category or brand, rather than a
    /// fault.
    /// </summary>
    Error = 1,
    Warning,
    New,
}

/// <summary>The column groups of the bulk create sheet.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateColumnGroup
{
    Basics = 1,
    Prices,
    Stock,
    Tracking,
    Medicine,
    Codes,
    Packs,
}

/// <summary>What a cell means on a product family row.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateFamilyRole
{
    /// <summary>
    /// Starts at 1 and covers every way a family row's cell can behave.
    /// </summary>
    FamilyOwn = 1,
    StartingValue,
    OptionOwn,
    Locked,
    Derived,
    /// <summary>The head's code, which names the whole family.</summary>
    ItemKey,
}

/// <summary>The answer given to a near duplicate.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateNearChoice
{
    /// <summary>
    /// None is 0, so an unanswered near duplicate defaults to no choice.
    /// </summary>
    None = 0,
    SameProduct,
    DifferentProduct,
}

/// <summary>The permission or feature a bulk create column needs.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateNeed
{
    /// <summary>
    /// None is 0, meaning the column needs nothing.
    /// </summary>
    None = 0,
    ViewCost,
    AdjustStock,
    ManageLevels,
    Batches,
    Packs,
    /// <summary>
    /// PackStock is pinned at 7, so 6 is skipped after Packs (5). Serials, Variants and
    /// RecordPurchase become 8, 9 and 10.
    /// </summary>
    PackStock = 7,
    Serials,
    Variants,
    RecordPurchase,
}

/// <summary>Which part of a pack a column holds.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreatePackPart
{
    /// <summary>
    /// None is 0, for columns that are not part of a pack.
    /// </summary>
    None = 0,
    Size,
    Price,
    Barcode,
    Stock,
}

/// <summary>How a column is shown when the sheet starts.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateStartMark
{
    Required = 1,
    Show,
    Hide,
    NotApplicable,
}

/// <summary>Which stock figure was edited.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkCreateStockEdit
{
    /// <summary>
    /// Each member names the figure edited, so the other stock figures can be worked out again from
    /// it.
    /// </summary>
    OpeningStock = 1,
    BoxCount,
    CartonCount,
    BoxSize,
    CartonSize,
    StripCount,
    StripSize,
}
