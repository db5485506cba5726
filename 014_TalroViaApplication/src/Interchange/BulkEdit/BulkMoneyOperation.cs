using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Operations on money columns.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkMoneyOperation
{
    /// <summary>
    /// Starts at 1. The percent operations take a percent, the amount operations take money.
    /// </summary>
    SetTo = 1,
    IncreasePercent,
    DecreasePercent,
    IncreaseAmount,
    DecreaseAmount,
    MarkupOnCost,
    /// <summary>
    /// The percent comes off the MRP. For example, MRP 200 less 10% gives 180.
    /// </summary>
    MrpLessPercent,
    CopyColumn,
    SuggestFromPiecePrice,
}

/// <summary>Operations on text columns.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkTextOperation
{
    SetTo = 1,
    FindAndReplace,
    AddToStart,
    AddToEnd,
    CapitalLetters,
    AssignBarcodes,
}

/// <summary>What to do when a new price would go above the MRP.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum MrpOverflow
{
    /// <summary>
    /// Applies when an operation would raise a price above MRP. HoldAtMrp caps it at MRP,
    /// LeaveUnchanged keeps the old price.
    /// </summary>
    HoldAtMrp = 1,
    LeaveUnchanged,
}
