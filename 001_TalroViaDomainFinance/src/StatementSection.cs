/*
 * The sections a statement line is grouped under, numbered 1 to 17 without gaps or aliases,
 * balance-sheet sections first, then income and expense.
 */
namespace TalroVia.Domain.Finance;

public enum StatementSection
{
    CashAndBank = 1,
    Receivables = 2,
    Inventory = 3,
    OtherAssets = 4,
    Payables = 5,
    CustomerAdvances = 6,
    TaxPayable = 7,
    OtherLiabilities = 8,
    Equity = 9,
    SalesRevenue = 10,
    SalesReturns = 11,
    DiscountsGiven = 12,
    OtherIncome = 13,
    CostOfGoodsSold = 14,
    OperatingExpenses = 15,
    StockWriteOffs = 16,
    OtherOperating = 17,
}
