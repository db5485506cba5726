/*
 * Declares enums for many pages: posting results, page modes, alert tabs and fixes, approval
 * steps, backup headlines, cart capture kinds, confirmable actions, count commands, balance and
 * credit modes, history rows, grid cells, find filters and sorts, and the funds dialog's answers
 * and offers. Several carry edition feature attributes for Reports, Backup, StockCounts or
 * CustomerCredit.
 */
using System;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.ViewModels;

public enum AdjustmentPostResult
{
    Posted = 1,
    Refused = 2,
    ApprovalCancelled = 3,
}

public enum AdjustmentsPageMode
{
    List = 0,
    Editor = 1,
    Document = 2,
}

[EditionFeature(Feature.Reports)]
public enum AlertCentreTab
{
    Open = 0,
    Seen = 1,
    History = 2,
}

[EditionFeature(Feature.Reports)]
public enum AlertFixKind
{
    Navigate = 0,
    OpenAlert = 1,
    BackUpNow = 2,
}

public enum ApprovalWindowStep
{
    Review = 1,
    Approver = 2,
}

[EditionFeature(Feature.Backup)]
public enum BackupHeadline
{
    Safe = 0,
    None = 1,
    Unchecked = 2,
    Running = 3,
    TargetMissing = 4,
    DiskFull = 5,
    Failed = 6,
}

public enum CartCaptureKind
{
    None = 0,
    Quantity = 1,
    Batch = 2,
    Variant = 3,
    LinePrice = 4,
    LineDiscount = 5,
    Serial = 6,
    LineQuantity = 7,
}

public enum ConfirmableAction
{
    ArchiveProduct = 1,
    ArchiveCategory = 2,
    ArchiveBrand = 3,
    ArchiveLocation = 4,
    ArchiveCustomer = 5,
    ClearSale = 6,
    CloseRegister = 7,
    ResetReplenishmentLevels = 8,
    ArchivePaymentMethod = 9,
    HoldSale = 10,
    ClearAllHeldOrders = 11,
    CloseWithCartInProgress = 12,
    RemoveLine = 13,
}

[EditionFeature(Feature.StockCounts)]
public enum CountCommand
{
    None = 0,
    NewCount = 1,
    Start = 2,
    ToggleMode = 3,
    Finish = 4,
    Recount = 5,
    BeginApply = 6,
    Apply = 7,
    ConfirmCancel = 8,
    RecordBatch = 9,
    Back = 10,
}

public enum CounterBalanceKind
{
    None = 0,
    Owed = 1,
    Credit = 2,
}

[EditionFeature(Feature.CustomerCredit)]
public enum CreditLimitMode
{
    Inherit = 1,
    Fixed = 2,
    Unlimited = 3,
}

public enum CustomerHistoryRowKind
{
    Document = 1,
    Line = 2,
}

public enum DetailGridCellKind
{
    Corner = 0,
    ColumnHeading = 1,
    RowHeading = 2,
    Cell = 3,
    Empty = 4,
}

public enum FindFilterKind
{
    Option = 0,
    Condition = 1,
    Pta = 2,
}

public enum FindSort
{
    BestMatch = 0,
    Price = 1,
    Name = 2,
}

/// <summary>
/// These values do not line up with FundsOffer. PayLater is 2 here and 1 there, and MoveWhatItHolds
/// is 5 here and 8 there. Converting between the two needs a mapping by name, not a cast.
/// </summary>
public enum FundsAnswer
{
    Back = 0,
    PutMoney = 1,
    PayLater = 2,
    OtherAccount = 3,
    PayAnyway = 4,
    MoveWhatItHolds = 5,
}

/// <summary>
/// This is a flag set. ForPurchase is PayLater, OtherAccount and PayAnyway, so 1|2|4 = 7.
/// ForExistingBill leaves out PayLater, so 2|4 = 6. Neither includes MoveWhatItHolds (8).
/// </summary>
[Flags]
public enum FundsOffer
{
    None = 0,
    PayLater = 1,
    OtherAccount = 2,
    PayAnyway = 4,
    MoveWhatItHolds = 8,
    ForPurchase = PayLater | OtherAccount | PayAnyway,
    ForExistingBill = OtherAccount | PayAnyway,
}

public enum GuardedActionVerdict
{
    Performed = 1,
    Declined = 2,
    SafeguardUnavailable = 3,
}

[EditionFeature(Feature.Backup)]
public enum HistoryKindGroup
{
    Sales = 0,
    Returns = 1,
    Purchases = 2,
    Expenses = 3,
    Money = 4,
    Stock = 5,
    Other = 6,
}
