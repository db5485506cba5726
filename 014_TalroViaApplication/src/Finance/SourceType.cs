namespace TalroVia.Application.Finance;

/// <summary>
/// The document a ledger line was posted from: the ledger's <c>source_type</c> code. The stock
/// documents share their numbers with <see cref="TalroVia.Domain.Inventory.StockSourceType"/>, the
/// money documents with their document series, and the 90s with
/// <see cref="TalroVia.Domain.Finance.LedgerSourceTypes"/>.
/// </summary>
public enum SourceType
{
    Sale = 2,
    SaleReturn = 3,
    PurchaseBill = 4,
    PurchaseReturn = 5,
    StockAdjustment = 7,
    CustomerPayment = 15,
    SupplierPayment = 16,
    Expense = 17,
    Payslip = 24,
    StaffPayment = 25,
    StaffAdvanceGiven = 26,
    StaffLoanGiven = 27,
    CustomerRefund = 28,
    StaffLoanRepaid = 94,
    WriteOff = 95,
    Opening = 96,
    PayslipVoid = 97,
    ReturnVoid = 100,
    OwnerCapital = 101,
    OwnerDrawings = 102,
}
