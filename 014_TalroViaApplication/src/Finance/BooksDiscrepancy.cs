/*
 * Twelve kinds of books discrepancy, numbered one to twelve; zero matches none, so a default value
 * names no finding.
 */
namespace TalroVia.Application.Finance;

public enum BooksDiscrepancy
{
    DocumentDoesNotBalance = 1,
    ReceivablesDisagreeWithKhata = 2,
    PayablesDisagreeWithSuppliers = 3,
    StoreCreditDisagreesWithVouchers = 4,
    InventoryDisagreesWithStock = 5,
    BatchDisagreesWithLedger = 6,
    SerialDisagreesWithLedger = 7,
    PaymentLegsDisagree = 8,
    DocumentHasNoPostings = 9,
    SessionExpectedCashDisagrees = 10,
    DeviceStockDisagreesWithUnits = 11,
    TradeInClearingNotZero = 12,
}
