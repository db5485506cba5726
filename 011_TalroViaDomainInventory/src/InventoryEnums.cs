using TalroVia.Core.Editions;

namespace TalroVia.Domain.Inventory;

/// <summary>The outcome of a stock adjustment.</summary>
public enum AdjustmentVerdict
{
    /// <summary>
    /// Applied is zero, so a default AdjustmentVerdict reads as Applied.
    /// </summary>
    Applied = 0,
    RefusedNoLines = 1,
    RefusedReason = 2,
    RefusedNoNumberingSeries = 3,
    RefusedUnknownProduct = 4,
    RefusedNothingToMove = 5,
    RefusedUnknownDocument = 6,
    RefusedAlreadyReversed = 7,
    RefusedBatchRequired = 8,
    RefusedUnknownBatch = 9,
    RefusedBatchShort = 10,
    RefusedSerialRequired = 11,
    RefusedSerialNotInStockHere = 12,
    RefusedSerialIncrease = 13,
    RefusedSecondPersonRequired = 14,
    RefusedApproverNotEntitled = 15,
    RefusedStockShort = 16,
    RefusedStockMoved = 17,
    RefusedCountNotOpen = 18,
}

/// <summary>The outcome of overriding a batch choice.</summary>
[EditionFeature(Feature.BatchTracking)]
public enum BatchOverrideVerdict
{
    /// <summary>
    /// The values start at 1, so a default of this type is no declared verdict.
    /// </summary>
    Recorded = 1,
    NeedsApproval = 2,
    ReasonRequired = 3,
}

/// <summary>Whether a batch is still in use.</summary>
public enum BatchState
{
    Active = 1,
    Archived = 2,
}

/// <summary>Where a movement's cost came from.</summary>
public enum CostBasis
{
    /// <summary>
    /// Values start at 1, so a default CostBasis is none of the declared bases.
    /// </summary>
    WeightedAverage = 1,
    Fallback = 2,
    Uncosted = 3,
    Receipt = 4,
    SpecificUnit = 5,

    /// <summary>An opening balance, carried in at the cost stated for it.</summary>
    Opening = 6,
}

/// <summary>The kind of code a device carries.</summary>
public enum DeviceCodeKind
{
    /// <summary>
    /// These numbers are what UnitFactsCopyJson writes as "k"; changing one alters the meaning of
    /// stored sale lines.
    /// </summary>
    SerialNumber = 1,
    Imei = 2,
    MacAddress = 3,
}

/// <summary>The condition a device is sold in.</summary>
public enum DeviceCondition
{
    /// <summary>
    /// These numbers are what UnitFactsCopyJson writes as "condition"; changing one alters the
    /// meaning of stored sale lines.
    /// </summary>
    NewSealed = 1,
    NewOpenBox = 2,
    Used = 3,
    Refurbished = 4,
}

/// <summary>What happened to a tracked device.</summary>
[EditionFeature(Feature.DeviceTracking)]
public enum DeviceEventKind
{
    Checked = 1,
    PriceChanged = 2,
    FactsChanged = 3,
    VariantChanged = 4,
    SentToSupplier = 5,
    BackFromSupplier = 6,
    CostCorrected = 7,
}

/// <summary>A fact recorded about a device.</summary>
public enum DeviceFactKey
{
    BatteryHealth = 1,
    BatteryCycles = 2,
    CarrierLocked = 3,
    PtaApproved = 4,
    LocksCleared = 5,
    ImeiCheckedOn = 6,
    CoverStarts = 7,
    CoverEnds = 8,
}

/// <summary>What is wrong with a device's facts.</summary>
public enum DeviceFactsProblem
{
    /// <summary>
    /// None is zero, so a default DeviceFactsProblem means no problem.
    /// </summary>
    None = 0,
    CarrierLockNotForType = 1,
    PtaNotForType = 2,
    /// <summary>
    /// Take copies an unasked PTA answer as absence and never reports this problem.
    /// </summary>
    PtaNotAskedHere = 3,
    LocksClearedNotForType = 4,
    ImeiCheckNotForType = 5,
    CoverStartsNotForType = 6,
    CoverKeyInvalid = 7,
    CoverEndsNotForType = 8,
}

/// <summary>The details a device still lacks.</summary>
[Flags]
public enum DeviceGaps
{
    /// <summary>
    /// As a flags type, further gaps need distinct bits, so the next one would be 2, then 4.
    /// </summary>
    None = 0,
    Price = 1,
}

/// <summary>Where a batch stands against its expiry.</summary>
public enum ExpiryStatus
{
    /// <summary>
    /// NotTracked is zero, so a default ExpiryStatus means expiry is not tracked.
    /// </summary>
    NotTracked = 0,
    Fresh = 1,
    InReturnWindow = 2,
    InDiscountWindow = 3,
    Expired = 4,
}

/// <summary>The kind of place stock is held.</summary>
public enum LocationKind
{
    ShopFloor = 1,
    Storeroom = 2,
    Warehouse = 3,
    InTransit = 4,
    Damaged = 5,
    Quarantine = 6,
    Virtual = 7,
}

/// <summary>What is wrong with a serial unit's details.</summary>
public enum SerialDetailsProblem
{
    /// <summary>
    /// None is zero, so a default SerialDetailsProblem means no problem.
    /// </summary>
    None = 0,
    NegativePrice = 1,
    BatteryHealthOutOfRange = 2,
    NegativeCycleCount = 3,
    NoteTooLong = 4,
}

/// <summary>Where a serial unit stands.</summary>
public enum SerialState
{
    InStock = 1,
    Sold = 2,
    ToCheck = 3,
    WrittenOff = 4,
    InRepair = 5,
    WithSupplier = 6,
    ReturnedToSupplier = 7,
}

/// <summary>What happens to units missing from a received transfer.</summary>
[EditionFeature(Feature.StockTransfers)]
public enum ShortfallDisposition
{
    LeaveInTransit = 1,
    WriteOffAsLoss = 2,
}

/// <summary>Where a stock count stands.</summary>
[EditionFeature(Feature.StockCounts)]
public enum StockCountStatus
{
    /// <summary>
    /// Values start at 1, so a default StockCountStatus is none of the declared statuses.
    /// </summary>
    Draft = 1,
    InProgress = 2,
    Counted = 3,
    Reviewed = 4,
    Applied = 5,
    Cancelled = 6,
}

/// <summary>The outcome of applying a stock count.</summary>
[EditionFeature(Feature.StockCounts)]
public enum StockCountVerdict
{
    /// <summary>
    /// Here Applied is 1, unlike AdjustmentVerdict, so a default StockCountVerdict is not Applied.
    /// </summary>
    Applied = 1,
    UnknownCount = 2,
    NotOpen = 3,
    NothingInScope = 4,
    NoNumberingSeries = 5,
    NoDifferences = 6,
    UnknownProduct = 7,
    ApproverNotEntitled = 8,
    RefusedByAdjustment = 9,
}

/// <summary>The kind of document a movement comes from.</summary>
public enum StockSourceType
{
    OpeningBalance = 1,
    Sale = 2,
    SaleReturn = 3,
    PurchaseReceipt = 4,
    PurchaseReturn = 5,
    Transfer = 6,
    Adjustment = 7,
    Count = 8,
}

/// <summary>Which transfers a list shows.</summary>
[EditionFeature(Feature.StockTransfers)]
public enum TransferListScope
{
    /// <summary>
    /// All is zero, so a default TransferListScope lists every transfer.
    /// </summary>
    All = 0,
    Open = 1,
    Pending = 2,
}

/// <summary>Which end of a transfer started it.</summary>
[EditionFeature(Feature.StockTransfers)]
public enum TransferOrigin
{
    Source = 1,
    Destination = 2,
}

/// <summary>Where a transfer stands.</summary>
public enum TransferStatus
{
    /// <summary>
    /// The numbers do not follow the order of the workflow: Requested and Approved are 6 and 7, so
    /// an ordering on the value is not the order of steps.
    /// </summary>
    Draft = 1,
    InTransit = 2,
    Received = 3,
    PartiallyReceived = 4,
    Cancelled = 5,
    Requested = 6,
    Approved = 7,
}

/// <summary>The outcome of a transfer step.</summary>
[EditionFeature(Feature.StockTransfers)]
public enum TransferVerdict
{
    /// <summary>
    /// Applied is 1 here, so a default TransferVerdict is not Applied.
    /// </summary>
    Applied = 1,
    RefusedNoLines = 2,
    RefusedSameLocation = 3,
    RefusedUnknownLocation = 4,
    RefusedUnknownProduct = 5,
    RefusedNoNumberingSeries = 6,
    RefusedNotInTransit = 7,
    RefusedOverReceipt = 8,
    RefusedNoDiscrepancyReason = 9,
    RefusedNotPending = 10,
    RefusedNoReason = 11,
    RefusedRaced = 12,
    RefusedBatch = 13,
    RefusedApprovalRequired = 14,
    RefusedStockShort = 15,
    RefusedSerial = 16,
    RefusedDeviceVariantMoved = 17,
}
