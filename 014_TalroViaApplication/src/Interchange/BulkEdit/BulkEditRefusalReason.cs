/*
 * Lists the reasons a bulk edit change can be refused, and how heavy a verdict on a change is:
 * fine, refused or advisory.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>Why a bulk edit change was refused.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditRefusalReason
{
    /// <summary>
    /// Numbering starts at 1, so a default zero value matches no refusal reason.
    /// </summary>
    Conflict = 1,
    AboveMrp,
    BelowMinimum,
    SkuTaken,
    UnitLockedByStock,
    PacksBlockChange,
    TrackingFlagLocked,
    UnknownReference,
    MandatoryEmpty,
    Negative,
    NotPermitted,
    NotFound,
    StockWouldGoNegative,
    ApprovalNeeded,
    TooLateToUndo,
    AlreadyUndone,
    NoNumberingSeries,
    ValueTooLong,
    NotEditable,
    TooManyDecimals,
    NotANumber,
    SupplierCodeTaken,
    /// <summary>
    /// Undo has its own stock reason, separate from StockWouldGoNegative.
    /// </summary>
    UndoWouldTakeStockBelowZero,
    BarcodeTaken,
    BarcodeInvalid,
    TaxPercentInvalid,
    PackPriceZero,
    PackInUse,
    PackSizeOutOfRange,
    PriceBelowCost,
    ArchivedWithStock,
    ZeroPrice,
    BarcodeCheckDigit,
    PackSizeAlreadyHeld,
    PackStockTooLarge,
    FormulaNamesItself,
    StockReasonContradictsCount,
    KindLockedByStock,
    KindHoldsStockChange,
    KindLockedByDevice,
    KindStillTracked,
    CartonNotInBoxes,
    BoxNotInStrips,
    VariantArchivedAlone,
    MedicineDetailsPresent,
    MedicineAndSerialExclusive,
    NewCategoryNameTaken,
    NewCategoryTooDeep,
    NewCategoryArchived,
    VariantNameComposed,
}

/// <summary>The weight of a verdict on a bulk edit change.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum BulkEditVerdictKind
{
    /// <summary>
    /// Ok is zero, so a default-initialised verdict kind reads as Ok.
    /// </summary>
    Ok = 0,
    Refused,
    Advisory,
}
