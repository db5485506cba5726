namespace TalroVia.Core.Sync;

/// <summary>
/// The kind of document an oplog entry, an operation and a replicated body are about: each names
/// the root table the entry's entity uid points into. The value travels as
/// one byte on the wire and is stored in the oplog and operation tables, so a member never changes
/// its value; zero is no kind.
/// </summary>
/// <remarks>
/// The first block holds one member per kind, in the order the wire-kind list declares them. The
/// last block names the same kinds under the other words the code base uses for them; each stands
/// for the member it is set to, so every defined value still has exactly one wire entry, one
/// document root and one recovery root.
/// </remarks>
public enum OplogEntityKind : byte
{
    /// <summary>A finalised sale, rooted at <c>sale</c>.</summary>
    Sale = 1,

    /// <summary>A booked purchase bill, rooted at <c>purchase_bill</c>.</summary>
    PurchaseBill = 2,

    /// <summary>A purchase bill's void, rooted at <c>purchase_bill_void</c>.</summary>
    PurchaseBillVoid = 3,

    /// <summary>A return of goods to a supplier, rooted at <c>purchase_return</c>.</summary>
    PurchaseReturn = 4,

    /// <summary>A payment to a supplier, rooted at <c>supplier_payment</c>.</summary>
    SupplierPayment = 5,

    /// <summary>An expense, rooted at <c>expense</c>.</summary>
    Expense = 6,

    /// <summary>One business day's cost fold, rooted at <c>cost_fold_run</c>.</summary>
    CostFoldRun = 7,

    /// <summary>A store credit's issue, rooted at <c>store_credit_entry</c>.</summary>
    StoreCreditEntry = 8,

    /// <summary>A sale's void, rooted at <c>void_record</c>.</summary>
    VoidRecord = 9,

    /// <summary>A sale return, rooted at <c>return_document</c>.</summary>
    ReturnDocument = 10,

    /// <summary>A customer's standalone account entry, rooted at <c>khata_document</c>.</summary>
    KhataDocument = 11,

    /// <summary>A goods receipt, rooted at <c>goods_receipt</c>.</summary>
    GoodsReceipt = 12,

    /// <summary>A goods receipt's void, rooted at <c>goods_receipt_void</c>.</summary>
    GoodsReceiptVoid = 13,

    /// <summary>A stock adjustment, rooted at <c>adjustment_document</c>.</summary>
    AdjustmentDocument = 14,

    /// <summary>One dispatch or receipt of a stock transfer, rooted at <c>transfer_event</c>.</summary>
    TransferEvent = 15,

    /// <summary>Money moved between two accounts, rooted at <c>account_transfer</c>.</summary>
    AccountTransfer = 16,

    /// <summary>An expense taken back, rooted at <c>expense_void</c>.</summary>
    ExpenseVoid = 17,

    /// <summary>A refund of a customer's credit, rooted at <c>customer_refund</c>.</summary>
    CustomerRefund = 18,

    /// <summary>A change to a serial-tracked device, rooted at <c>serial_event</c>.</summary>
    SerialEvent = 19,

    /// <summary>One edit of a lot, rooted at <c>batch_event</c>.</summary>
    BatchEvent = 20,

    /// <summary>A sale return's void, rooted at <c>return_void</c>.</summary>
    ReturnVoid = 21,

    /// <summary>Another word for <see cref="Sale"/>: the payment set a sale is tendered under.</summary>
    PaymentSet = Sale,

    /// <summary>Another word for <see cref="PurchaseBill"/>.</summary>
    Purchase = PurchaseBill,

    /// <summary>Another word for <see cref="PurchaseBill"/>.</summary>
    BillConfirm = PurchaseBill,

    /// <summary>Another word for <see cref="PurchaseBillVoid"/>.</summary>
    PurchaseVoid = PurchaseBillVoid,

    /// <summary>Another word for <see cref="PurchaseBillVoid"/>.</summary>
    BillVoid = PurchaseBillVoid,

    /// <summary>Another word for <see cref="PurchaseBillVoid"/>, as the launch notice names it.</summary>
    PurchaseOrder = PurchaseBillVoid,

    /// <summary>Another word for <see cref="PurchaseReturn"/>.</summary>
    ProcurementStock = PurchaseReturn,

    /// <summary>Another word for <see cref="Expense"/>.</summary>
    CashPayout = Expense,

    /// <summary>Another word for <see cref="CostFoldRun"/>.</summary>
    CostFold = CostFoldRun,

    /// <summary>Another word for <see cref="CostFoldRun"/>: the fold closes a business day.</summary>
    DayClose = CostFoldRun,

    /// <summary>Another word for <see cref="StoreCreditEntry"/>.</summary>
    StoreCredit = StoreCreditEntry,

    /// <summary>Another word for <see cref="StoreCreditEntry"/>.</summary>
    CreditNote = StoreCreditEntry,

    /// <summary>Another word for <see cref="VoidRecord"/>.</summary>
    SaleVoid = VoidRecord,

    /// <summary>Another word for <see cref="VoidRecord"/>.</summary>
    Void = VoidRecord,

    /// <summary>Another word for <see cref="ReturnDocument"/>.</summary>
    SaleReturn = ReturnDocument,

    /// <summary>Another word for <see cref="ReturnDocument"/>.</summary>
    SalesReturn = ReturnDocument,

    /// <summary>Another word for <see cref="ReturnDocument"/>.</summary>
    Return = ReturnDocument,

    /// <summary>Another word for <see cref="KhataDocument"/>.</summary>
    KhataEntry = KhataDocument,

    /// <summary>Another word for <see cref="KhataDocument"/>.</summary>
    KhataJournal = KhataDocument,

    /// <summary>Another word for <see cref="KhataDocument"/>, as the launch notice names it.</summary>
    CashSession = KhataDocument,

    /// <summary>Another word for <see cref="GoodsReceiptVoid"/>.</summary>
    ReceiptVoid = GoodsReceiptVoid,

    /// <summary>Another word for <see cref="AdjustmentDocument"/>.</summary>
    StockAdjustment = AdjustmentDocument,

    /// <summary>Another word for <see cref="AdjustmentDocument"/>.</summary>
    Adjustment = AdjustmentDocument,

    /// <summary>Another word for <see cref="AdjustmentDocument"/>.</summary>
    StockDocument = AdjustmentDocument,

    /// <summary>Another word for <see cref="TransferEvent"/>.</summary>
    StockTransfer = TransferEvent,

    /// <summary>Another word for <see cref="TransferEvent"/>.</summary>
    StockedProductTransfer = TransferEvent,

    /// <summary>Another word for <see cref="TransferEvent"/>.</summary>
    TransferConfirm = TransferEvent,

    /// <summary>Another word for <see cref="TransferEvent"/>.</summary>
    TransferOrder = TransferEvent,

    /// <summary>Another word for <see cref="AccountTransfer"/>.</summary>
    CashDrop = AccountTransfer,

    /// <summary>Another word for <see cref="AccountTransfer"/>, as the launch notice names it.</summary>
    Payroll = AccountTransfer,

    /// <summary>Another word for <see cref="ExpenseVoid"/>, as the launch notice names it.</summary>
    CustomerLedgerEntry = ExpenseVoid,

    /// <summary>Another word for <see cref="CustomerRefund"/>.</summary>
    CustomerPayment = CustomerRefund,

    /// <summary>Another word for <see cref="SerialEvent"/>.</summary>
    DeviceRegister = SerialEvent,

    /// <summary>Another word for <see cref="SerialEvent"/>.</summary>
    DeviceUpdate = SerialEvent,

    /// <summary>Another word for <see cref="SerialEvent"/>.</summary>
    SerialMovement = SerialEvent,

    /// <summary>Another word for <see cref="SerialEvent"/>, as the launch notice names it.</summary>
    StockCount = SerialEvent,

    /// <summary>Another word for <see cref="BatchEvent"/>.</summary>
    BatchUpdate = BatchEvent,

    /// <summary>Another word for <see cref="BatchEvent"/>.</summary>
    BatchEdit = BatchEvent,

    /// <summary>Another word for <see cref="BatchEvent"/>.</summary>
    BatchEditEvent = BatchEvent,

    /// <summary>Another word for <see cref="BatchEvent"/>.</summary>
    BatchCorrection = BatchEvent,

    /// <summary>Another word for <see cref="BatchEvent"/>, as the launch notice names it.</summary>
    ItemCommercial = BatchEvent,

    /// <summary>Another word for <see cref="ReturnVoid"/>.</summary>
    SaleReturnVoid = ReturnVoid,

    /// <summary>Another word for <see cref="ReturnVoid"/>, as the launch notice names it.</summary>
    SaleExchange = ReturnVoid,
}
