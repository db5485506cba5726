namespace TalroVia.Application.Finance;

/// <summary>
/// How much of the shop a check walked. The count is how the owner can tell a clean report on
/// a shop from a clean report on nothing.
/// </summary>
public readonly record struct BooksExamined(
    int FinancialRows,
    int Documents,
    int KhataEntries,
    /// <summary>Every stock movement.</summary>
    int StockEntries,
    int Batches,
    int Serials,
    int CustomerPayments,
    int Sales,
    int Returns,
    int Sessions,
    int DevicePositions = 0);
