namespace TalroVia.Core.Numbering;

/// <summary>
/// The kinds of document a numbering series numbers. The value is what the series
/// key, the counter row and the ledger's source type persist, so a member never changes its value.
/// </summary>
/// <remarks>
/// The last block names the same kinds under the other words the code base uses for them; each
/// stands for the member it is set to, not a kind of its own.
/// </remarks>
public enum NumberedDocumentType
{
    /// <summary>A sales invoice: the sale the point of sale finalises.</summary>
    SalesInvoice = 1,

    /// <summary>A receipt.</summary>
    Receipt = 2,

    /// <summary>A return of sold goods.</summary>
    SalesReturn = 3,

    /// <summary>An exchange of sold goods.</summary>
    Exchange = 4,

    /// <summary>A credit note, such as a store credit voucher.</summary>
    CreditNote = 5,

    /// <summary>A debit note.</summary>
    DebitNote = 6,

    /// <summary>A quotation.</summary>
    Quotation = 7,

    /// <summary>An estimate.</summary>
    Estimate = 8,

    /// <summary>A sales order.</summary>
    SalesOrder = 9,

    /// <summary>A delivery note.</summary>
    DeliveryNote = 10,

    /// <summary>A purchase order.</summary>
    PurchaseOrder = 11,

    /// <summary>A goods receipt note.</summary>
    GoodsReceipt = 12,

    /// <summary>A supplier's bill.</summary>
    PurchaseBill = 13,

    /// <summary>A return of goods to a supplier.</summary>
    PurchaseReturn = 14,

    /// <summary>A payment received from a customer.</summary>
    CustomerPayment = 15,

    /// <summary>A payment made to a supplier.</summary>
    SupplierPayment = 16,

    /// <summary>An expense.</summary>
    Expense = 17,

    /// <summary>A stock adjustment.</summary>
    StockAdjustment = 18,

    /// <summary>A stock transfer between locations.</summary>
    StockTransfer = 19,

    /// <summary>A stock count.</summary>
    StockCount = 20,

    /// <summary>A register session.</summary>
    RegisterSession = 21,

    /// <summary>A gift card.</summary>
    GiftCard = 22,

    /// <summary>Money moved between two of the shop's accounts.</summary>
    AccountTransfer = 23,

    /// <summary>A staff member's payslip.</summary>
    Payslip = 24,

    /// <summary>A payment to a staff member.</summary>
    StaffPayment = 25,

    /// <summary>An advance given to a staff member.</summary>
    StaffAdvance = 26,

    /// <summary>A loan given to a staff member.</summary>
    StaffLoan = 27,

    /// <summary>A refund of a customer's credit.</summary>
    CustomerRefund = 28,

    /// <summary>The journal slot a customer's opening balance or manual account adjustment posts under; no series numbers it.</summary>
    OnAccountSale = 29,

    /// <summary>The journal slot a supplier's opening balance posts under; no series numbers it.</summary>
    SupplierOpeningBalanceJournal = 30,

    /// <summary>Another word for <see cref="SalesInvoice"/>.</summary>
    Sale = SalesInvoice,

    /// <summary>Another word for <see cref="SalesInvoice"/>.</summary>
    SaleInvoice = SalesInvoice,

    /// <summary>Another word for <see cref="SalesInvoice"/>.</summary>
    Invoice = SalesInvoice,

    /// <summary>Another word for <see cref="SalesInvoice"/>.</summary>
    CashSale = SalesInvoice,

    /// <summary>Another word for <see cref="SalesReturn"/>.</summary>
    Return = SalesReturn,

    /// <summary>Another word for <see cref="SalesReturn"/>.</summary>
    SaleReturn = SalesReturn,

    /// <summary>Another word for <see cref="CreditNote"/>.</summary>
    StoreCreditNote = CreditNote,

    /// <summary>Another word for <see cref="Quotation"/>.</summary>
    Quote = Quotation,

    /// <summary>Another word for <see cref="PurchaseBill"/>.</summary>
    PurchaseInvoice = PurchaseBill,

    /// <summary>Another word for <see cref="PurchaseBill"/>.</summary>
    SupplierBill = PurchaseBill,

    /// <summary>Another word for <see cref="PurchaseReturn"/>.</summary>
    SupplierReturn = PurchaseReturn,

    /// <summary>Another word for <see cref="SupplierPayment"/>, the slot whose shipped prefix is <c>SPY-</c>.</summary>
    Surplus = SupplierPayment,

    /// <summary>Another word for <see cref="StockAdjustment"/>.</summary>
    Adjustment = StockAdjustment,

    /// <summary>Another word for <see cref="StockTransfer"/>.</summary>
    Transfer = StockTransfer,

    /// <summary>Another word for <see cref="StockTransfer"/>.</summary>
    InventoryTransfer = StockTransfer,

    /// <summary>Another word for <see cref="StockCount"/>.</summary>
    CashCount = StockCount,

    /// <summary>Another word for <see cref="AccountTransfer"/>.</summary>
    Move = AccountTransfer,

    /// <summary>Another word for <see cref="Payslip"/>, the slot whose shipped prefix is <c>PSL-</c>.</summary>
    SupplierSettlement = Payslip,

    /// <summary>Another word for <see cref="StaffPayment"/>, the slot whose shipped prefix is <c>PSP-</c>.</summary>
    PurchasePayment = StaffPayment,

    /// <summary>Another word for <see cref="StaffAdvance"/>, the slot whose shipped prefix is <c>ADV-</c>.</summary>
    RentalAdvance = StaffAdvance,

    /// <summary>Another word for <see cref="StaffLoan"/>, the slot whose shipped prefix is <c>LOA-</c>.</summary>
    RentalLoss = StaffLoan,

    /// <summary>Another word for <see cref="CustomerRefund"/>, the slot whose shipped prefix is <c>CRF-</c>.</summary>
    RentalReturn = CustomerRefund,
}
