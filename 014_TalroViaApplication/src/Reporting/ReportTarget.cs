namespace TalroVia.Application.Reporting;

/// <summary>
/// What a report is about, for permission purposes — one code all report families share,
/// because a sheet about a supplier and a statement about one are the same question asked twice.
/// </summary>
#pragma warning disable CA1040
public enum ReportTarget
{
    /// <summary>No advisory notice applies — nothing is asked.</summary>
    None = 0,

    /// <summary>
    /// The codes fall in numbered bands; a new target takes a free number in its band, since a used
    /// number is never reused.
    /// </summary>
    SalesSummary = 1,

    /// <summary>
    /// The numbers may be stored, so a value's meaning stays fixed.
    /// </summary>
    Receivables = 2,
    Stock = 3,
    MoneyPosition = 4,
    ProfitAndLoss = 5,
    SupplierPayments = 6,
    RegisterSessions = 7,
    BackupHistory = 8,
    HeldOrders = 9,
    PendingWork = 10,

    /// <summary>The supplier statement.</summary>
    SupplierStatement = 400,

    /// <summary>
    /// The purchase targets fill 400 onward.
    /// </summary>
    PurchaseBill = 401,

    PurchaseOrder = 402,
    GoodsReceipt = 403,

    PurchaseReturn = 404,
    SupplierPayment = 405,
    /// <summary>
    /// Customer targets sit at 30 and 31, apart from the other bands.
    /// </summary>
    CustomerStatement = 30,
    SalesHistory = 31,

    /// <summary>
    /// The 600 band holds the financial and stock targets.
    /// </summary>
    Expenses = 600,
    Account = 601,
    Expiry = 602,
    ReturnsHistory = 603,

    DevicesToComplete = 604,

    NeverStockedProducts = 605,

    /// <summary>The shell's name for <see cref="SalesHistory"/>: one sale, opened by its uid.</summary>
    Sale = SalesHistory,

    /// <summary>The shell's name for <see cref="CustomerStatement"/>.</summary>
    Statement = CustomerStatement,

    /// <summary>The shell's name for <see cref="GoodsReceipt"/>.</summary>
    PurchaseReceipt = GoodsReceipt,
}
#pragma warning restore CA1040
