/*
 * Holds the message keys for the worker report as string constants under the shared
 * "reports.staff." prefix, grouped by where the text appears: column headings, the closing row and
 * grouping label, returns, approvals, the session grid, tiles, captions, notices, cell values and
 * session events. OperationName maps an ApprovableOperation, or null, to its key, and falls back
 * to OperationOther. OperationNames is built once, when the type initialises, by running every
 * defined enum value through OperationName, adding the fallback and removing duplicates. Beyond
 * that one list the class holds no state.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The message keys the worker reports are written under.
///
/// Sibling of the sales report keys. These live in Application rather than WinForms because the reports do.
/// The strings it names — column headings, tile captions, the names of operations and of outcomes — are
/// the same ones the printed export is headed with, so a key owned here is not duplicated by the screen
/// that renders it.
/// </summary>
[EditionFeature(Feature.Reporting)]
public static class EmployeeReportText
{
    /// <summary>The first column of every worker report.</summary>
    public const string Person = "reports.staff.column.person";

    // Worker report — column headings (printed by the export).

    public const string NetSales = "reports.staff.column.net-sales";
    /// <summary>
    /// These are const fields, so C# copies each value into any other assembly that uses it.
    /// Changing a key string means rebuilding those callers as well, or they go on looking up the
    /// old key.
    /// </summary>
    public const string Sales = "reports.staff.column.sales";
    public const string AverageSale = "reports.staff.column.average-sale";
    public const string Discounts = "reports.staff.column.discounts";
    public const string Returns = "reports.staff.column.returns";
    public const string UnnamedComputer = "reports.staff.column.unnamed-computer";
    public const string DiscountsGiven = "reports.staff.column.discounts-given";
    public const string GroupDiscount = "reports.staff.column.group-discount";
    public const string SalesWithDiscount = "reports.staff.column.sales-with-discount";
    public const string ShareOfTheirSales = "reports.staff.column.share-of-their-sales";
    public const string Biggest = "reports.staff.column.biggest";
    public const string NeededApproval = "reports.staff.column.needed-approval";
    public const string ReturnCount = "reports.staff.column.return-count";
    public const string Value = "reports.staff.column.value";

    // Worker report — the table's closing row and grouping label.

    public const string Total = "reports.staff.total";

    /// <summary>Grouping label for people not listed on their own.</summary>
    public const string AllOtherPeople = "reports.staff.all-other-people";

    // Worker report — how returns were paid back.

    public const string PaidBackInCash = "reports.staff.column.paid-back-cash";
    /// <summary>
    /// The key strings do not always follow the field names: PaidBackInCash is "paid-back-cash" and
    /// this is "paid-back-other". Whatever looks the key up must match the string, not the name.
    /// </summary>
    public const string PaidBackOtherwise = "reports.staff.column.paid-back-other";
    public const string ToAccount = "reports.staff.column.to-account";

    // Worker report — returns without a receipt, voids and approvals.
    public const string WithoutReceipt = "reports.staff.column.without-receipt";
    /// <summary>
    /// The column and tile versions of the same idea are separate keys, so WithoutReceiptValue and
    /// TileWithoutReceiptValue need two entries even when the wording is the same.
    /// </summary>
    public const string WithoutReceiptValue = "reports.staff.column.without-receipt-value";
    public const string VoidedSales = "reports.staff.column.voided-sales";
    public const string MostCommonReason = "reports.staff.column.most-common-reason";
    public const string ApprovedBy = "reports.staff.column.approved-by";
    /// <summary>
    /// AfterDayClosed is one of three keys for the same idea, alongside TileAfterDayClosed and
    /// NoticeAfterDayClosed. Each one is looked up on its own.
    /// </summary>
    public const string AfterDayClosed = "reports.staff.column.after-day-closed";
    public const string When = "reports.staff.column.when";
    public const string WhatWasApproved = "reports.staff.column.what-was-approved";
    public const string AskedBy = "reports.staff.column.asked-by";
    public const string Amount = "reports.staff.column.amount";
    /// <summary>
    /// This is the heading of the outcome column. The values in its cells use the separate
    /// OutcomeApproved and OutcomeRefused keys below.
    /// </summary>
    public const string Outcome = "reports.staff.column.outcome";

    // Worker report — the session grid.

    public const string Who = "reports.staff.column.who";
    /// <summary>
    /// This is the heading of the computer column. When a row has no computer, the cell uses
    /// ComputerNone, not this key.
    /// </summary>
    public const string Computer = "reports.staff.column.computer";
    public const string WhatHappened = "reports.staff.column.what-happened";

    // Worker report — the tiles.

    public const string TileNetSales = "reports.staff.tile.net-sales";
    /// <summary>
    /// Tile keys use the "reports.staff.tile." segment, so TileNetSales and the NetSales column
    /// heading never collide even though they describe the same figure.
    /// </summary>
    public const string TileSales = "reports.staff.tile.sales";
    public const string TileAverageSale = "reports.staff.tile.average-sale";
    public const string TileSoldTheMost = "reports.staff.tile.sold-the-most";
    public const string TileDiscountsGiven = "reports.staff.tile.discounts-given";
    public const string TileSalesWithDiscount = "reports.staff.tile.sales-with-discount";
    public const string TileShareOfGross = "reports.staff.tile.share-of-gross";
    public const string TileNeededApproval = "reports.staff.tile.needed-approval";
    public const string TileReturned = "reports.staff.tile.returned";
    public const string TileReturns = "reports.staff.tile.returns";
    public const string TilePaidBackInCash = "reports.staff.tile.paid-back-cash";
    public const string TileWithoutReceipt = "reports.staff.tile.without-receipt";
    public const string TileWithoutReceiptValue = "reports.staff.tile.without-receipt-value";
    public const string TileVoidedSales = "reports.staff.tile.voided-sales";
    public const string TileTheirValue = "reports.staff.tile.their-value";
    public const string TileAfterDayClosed = "reports.staff.tile.after-day-closed";
    public const string TileMostVoids = "reports.staff.tile.most-voids";
    public const string TileApprovalsGiven = "reports.staff.tile.approvals-given";
    public const string TileRefused = "reports.staff.tile.refused";
    public const string TileApprovedTheMost = "reports.staff.tile.approved-the-most";
    public const string TileSignIns = "reports.staff.tile.sign-ins";
    public const string TileWrongPins = "reports.staff.tile.wrong-pins";
    public const string TileLockedOut = "reports.staff.tile.locked-out";
    public const string TileScreenLocks = "reports.staff.tile.screen-locks";
    public const string TileNoOne = "reports.staff.tile.no-one";

    // Worker report — tile captions.

    public const string CaptionSoldTheMost = "reports.staff.caption.sold-the-most";
    /// <summary>
    /// Captions sit under the "reports.staff.caption." segment, apart from the tile keys they go
    /// with.
    /// </summary>
    public const string CaptionPartOfWhole = "reports.staff.caption.part-of-whole";
    public const string CaptionShareOfValue = "reports.staff.caption.share-of-value";

    // Worker report — notices.

    public const string NoticeOwnRow = "reports.staff.notice.own-row";
    /// <summary>
    /// Notices use the "reports.staff.notice." segment and are kept apart from column and tile keys
    /// of similar names.
    /// </summary>
    public const string NoticePeopleCut = "reports.staff.notice.people-cut";
    public const string NoticeEventsCut = "reports.staff.notice.events-cut";
    public const string NoticeVoidsExcluded = "reports.staff.notice.voids-excluded";
    public const string NoticeLatestVoid = "reports.staff.notice.latest-void";
    public const string NoticeAfterDayClosed = "reports.staff.notice.after-day-closed";
    public const string NoticeNoDiscountReason = "reports.staff.notice.no-discount-reason";
    public const string NoticeApprovalAmount = "reports.staff.notice.approval-amount";
    public const string NoticeReturnsByTaker = "reports.staff.notice.returns-by-taker";

    // Worker report — cell values.

    public const string WhoUnknown = "reports.staff.who.unknown";
    /// <summary>
    /// WhoUnknown and ComputerNone are cell values rather than headings, which is why their
    /// segments are "who" and "computer" and not "column".
    /// </summary>
    public const string ComputerNone = "reports.staff.computer.none";
    public const string OutcomeApproved = "reports.staff.outcome.approved";
    public const string OutcomeRefused = "reports.staff.outcome.refused";

    // Worker report — session events.

    public const string EventSignedIn = "reports.staff.event.signed-in";
    /// <summary>
    /// Each session event has its own key under "reports.staff.event.". An event with no key here
    /// has no text of its own.
    /// </summary>
    public const string EventSignedOut = "reports.staff.event.signed-out";
    public const string EventWrongPin = "reports.staff.event.wrong-pin";
    public const string EventLockedOut = "reports.staff.event.locked-out";
    public const string EventScreenLocked = "reports.staff.event.screen-locked";
    public const string EventScreenUnlocked = "reports.staff.event.screen-unlocked";
    public const string EventSwitched = "reports.staff.event.switched";
    public const string EventCredentialChanged = "reports.staff.event.credential-changed";

    /// <summary>
    /// Each listed member has its own arm. The discard arm catches everything else and returns
    /// OperationOther: null (the parameter is nullable), any member without an arm, and any integer
    /// cast to the enum that names no member. For example, Refund gives
    /// "reports.staff.operation.refund" and null gives OperationOther. A member added to the enum
    /// without an arm here gets no error; it prints under OperationOther.
    /// </summary>
    public static string OperationName(ApprovableOperation? operation) => operation switch
    {
        ApprovableOperation.LineDiscount => "reports.staff.operation.line-discount",
        ApprovableOperation.InvoiceDiscount => "reports.staff.operation.invoice-discount",
        ApprovableOperation.PriceOverride => "reports.staff.operation.price-override",
        ApprovableOperation.Refund => "reports.staff.operation.refund",
        ApprovableOperation.Void => "reports.staff.operation.void",
        ApprovableOperation.CashOut => "reports.staff.operation.cash-out",
        ApprovableOperation.StockAdjustment => "reports.staff.operation.stock-adjustment",
        ApprovableOperation.NegativeStockSale => "reports.staff.operation.negative-stock-sale",
        ApprovableOperation.CreditLimitOverride => "reports.staff.operation.credit-limit",
        ApprovableOperation.RegisterClose => "reports.staff.operation.register-close",
        ApprovableOperation.CashVariance => "reports.staff.operation.cash-variance",
        ApprovableOperation.SessionReopen => "reports.staff.operation.session-reopen",
        ApprovableOperation.TransferDispatch => "reports.staff.operation.transfer-dispatch",
        ApprovableOperation.BatchOverride => "reports.staff.operation.batch-override",
        ApprovableOperation.StockCount => "reports.staff.operation.stock-count",
        ApprovableOperation.StockLoss => "reports.staff.operation.stock-loss",
        ApprovableOperation.StockAdjustmentVoid => "reports.staff.operation.stock-adjustment-void",
        ApprovableOperation.PurchaseOrder => "reports.staff.operation.purchase-order",
        ApprovableOperation.TradeIn => "reports.staff.operation.trade-in",
        ApprovableOperation.ReturnWithoutReceipt => "reports.staff.operation.return-without-receipt",
        ApprovableOperation.ReturnAfterWindow => "reports.staff.operation.return-after-window",
        ApprovableOperation.SellBelowMinimum => "reports.staff.operation.sell-below-minimum",
        _ => OperationOther,
    };

    /// <summary>
    /// Every operation name the screen can print — the per-operation keys plus the fallback. Callers
    /// outside Application iterate this instead of listing keys, so adding an operation updates the
    /// catalogue without updating the caller.
    /// </summary>
    public static IReadOnlyList<string> OperationNames { get; } =
        [.. Enum.GetValues<ApprovableOperation>()
        .Select(o => OperationName(o))
        .Append(OperationOther)
        .Distinct()];

    /// <summary>
    /// OperationOther is a const, so the OperationNames initializer above can read it safely, even
    /// though it is declared later. If it became a static readonly field declared here, it would
    /// still be null when that initializer runs. Static initializers run in text order. In
    /// OperationNames, Append ensures the fallback is listed even when every member has its own
    /// arm. Distinct then drops the extra copies that unlisted members and Append produce, and it
    /// keeps the first of each, in the order Enum.GetValues returns.
    /// </summary>
    public const string OperationOther = "reports.staff.operation.other";
}
