using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>Why the reassembler refused a chunk</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum ChunkRejection
{
    /// <summary>
    /// None is 0 and so is the default. It means the chunk was accepted.
    /// </summary>
    None = 0,
    MixedStream = 1,
    /// <summary>
    /// Kept apart from MixedStream, which is about a chunk from another stream rather than one out
    /// of order.
    /// </summary>
    OutOfOrder = 2,
    Impossible = 3,
    DocumentUnavailable = 4
}

/// <summary>How a claim to be the coordinator came out</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum CoordinatorClaimOutcome
{
    /// <summary>
    /// Exactly one coordinator was found. Contested means more than one claimed the role.
    /// </summary>
    One = 1,
    NoCoordinatorReachable = 2,
    Contested = 3
}

/// <summary>What checking a coordinator's signed claim found</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum CoordinatorClaimVerdict
{
    /// <summary>
    /// Forged means the signature failed. Unavailable means the claim could not be checked at all.
    /// </summary>
    Proved = 1,
    Declined = 2,
    Forged = 3,
    Unavailable = 4
}

/// <summary>Why a cost fold was not run</summary>
public enum CostFoldSkip
{
    /// <summary>
    /// None means the fold was not skipped. It is 1, so 0 is not a valid value of this enum.
    /// </summary>
    None = 1,
    /// <summary>
    /// Nothing new arrived, so the fold was not run.
    /// </summary>
    NothingArrived = 2,
    NotTheCoordinator = 3,
    AlreadyRunning = 4
}

/// <summary>Whether a step's dependencies are in place</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum DependencyDisposition
{
    /// <summary>
    /// Defer means the step waits until its dependencies arrive, rather than being refused.
    /// </summary>
    Ready = 1,
    Defer = 2
}

/// <summary>What is wrong with a document's bytes</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum DocumentMalformation
{
    /// <summary>The bytes read back whole, format-current, and clean</summary>
    None = 0,

    /// <summary>Ended inside a length prefix, or a declared length ran past the end</summary>
    Truncated = 1,

    /// <summary>Not an archive format any build shipped</summary>
    UnknownFormatVersion = 2,

    /// <summary>A table outside the set this build ships</summary>
    UnknownTable = 3,

    /// <summary>
    /// A row that does not have the number of columns its table declares.
    /// </summary>
    ColumnCountDisagrees = 4,

    /// <summary>A value tagged with a kind no build shipped</summary>
    UnknownValueKind = 5,
    /// <summary>
    /// Bytes are left over after the last declared table.
    /// </summary>
    TrailingBytes = 6,

    /// <summary>More rows than a single chunk admits</summary>
    TooLarge = 7,

    /// <summary>No <c>Sale</c> row</summary>
    NoSaleRow = 8,

    /// <summary>A row for a different sale</summary>
    WrongSale = 9,

    /// <summary>More than one <c>Sale</c> row - one is the whole base state</summary>
    TwoSaleRows = 10,
}

/// <summary>How far reassembling a document has got</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum DocumentReassemblyVerdict
{
    /// <summary>
    /// Incomplete means more chunks are still to come. Refused carries a ChunkRejection.
    /// </summary>
    Incomplete = 1,
    Complete = 2,
    Refused = 3
}

/// <summary>The document's own table numbers, stable across versions of this contract</summary>
public enum DocumentTable
{
    /// <summary>
    /// The numbers are stable and have gaps (22 to 39, 48 to 59, 77 to 79), and they are not in
    /// order (TradeIn 75 comes after 81). A new table takes a number that has never been used,
    /// never the next position.
    /// </summary>
    Operation = 1,
    Sale = 2,
    SaleLine = 3,
    SaleLineTax = 4,
    Payment = 5,
    CreditApproval = 6,
    CreditInvoice = 7,
    StockLedger = 8,
    PartyLedger = 9,
    FinancialLedger = 10,
    PurchaseBill = 11,
    PurchaseBillLine = 12,
    PurchaseBillVoid = 13,
    PurchaseReturn = 14,
    PurchaseReturnLine = 15,
    SupplierPayment = 16,
    SupplierPaymentAllocation = 17,
    Expense = 18,
    CostFoldRun = 19,
    StoreCreditEntry = 20,
    StoreCreditMovement = 21,
    VoidRecord = 40,
    ReturnDocument = 41,
    ReturnLine = 42,
    ReturnSettlement = 43,
    ReturnCorrection = 44,
    ExchangeLink = 45,
    SaleCorrection = 46,
    KhataDocument = 47,
    CashMovement = 60,
    GoodsReceipt = 61,
    GoodsReceiptLine = 62,
    PurchaseBillReceipt = 63,
    GoodsReceiptVoid = 64,
    AdjustmentDocument = 65,
    AdjustmentLine = 66,
    TransferEvent = 67,
    AccountTransfer = 68,
    ExpenseVoid = 69,
    CustomerRefund = 70,
    Serial = 71,
    SerialCode = 72,
    SerialEvent = 73,
    GoodsReceiptLineUnit = 74,
    SalesCommissionEntry = 80,
    SalesCommissionCarry = 81,
    /// <summary>
    /// Numbered 75 and 76 although they are listed after 80 and 81. Go by the number, not the
    /// position.
    /// </summary>
    TradeIn = 75,
    TradeInSeller = 76,
    Batch = 82,
    BatchEvent = 83,
    /// <summary>
    /// The highest number in use is 84, so a new table starts at 85.
    /// </summary>
    ReturnVoid = 84
}

/// <summary>The kind of a value in a document row</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public enum DocumentValueKind
{
    /// <summary>
    /// Numbered from 1, so a value tagged 0 is not a known kind (UnknownValueKind).
    /// </summary>
    Null = 1,
    Number = 2,
    Text = 3,
    Blob = 4
}

/// <summary>Rebuilds batch positions after placements were touched</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public interface IBatchPositionRebuild
{
    /// <summary>
    /// Only the placements that were touched are passed in for the rebuild.
    /// </summary>
    Task<BatchRebuildResult> RebuildAsync(IReadOnlyList<BatchPlacement> touched, CancellationToken cancellationToken);
}

/// <summary>Reads the branch streams</summary>
[EditionFeature(Feature.SyncUnderConflictStatus)]
public interface IBranchStreamQuery
{
    IReadOnlyList<BranchStreamRow> Read();
}
