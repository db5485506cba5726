using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// A customer’s identification, carried on every customer report row so a file-based surface never depends on navigation properties that
/// might not be loaded.
/// </summary>
[EditionFeature(Feature.Customers)]
public abstract record CustomerReportRow(Guid CustomerUid, string CustomerName, string CustomerCode);

/// <summary>
/// One customer’s debt, aged into the five windows: what is owed now, and how long what remains has been overdue, on the customer’s own chosen
/// credit days (<c>CustomerType.CreditDays</c>). Rendered on a fixed A4 layout by <c>Sellyplus.Infrastructure/Reporting/Rdlc/A4 Landscape/CustomersAging.rdlc</c>.
/// </summary>
/// <param name="GroupName">The customer’s group — the grouping level of the report.</param>
/// <param name="Ageing">The five-cell debt window the customer’s unpaid bills are aged into.</param>
[EditionFeature(Feature.Customers)]
public sealed record CustomerAgeingRow(
    Guid CustomerUid, string CustomerName, string CustomerCode,
    string GroupName,
    BillAgeing Ageing) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode);

/// <summary>
/// One receipt applied to a customer’s debt — a payment received (<c>AccountEntryKind.Credit</c>) — dated, with what the customer has left
/// owing immediately after it. Rendered on a fixed A4 layout by <c>Sellyplus.Infrastructure/Reporting/Rdlc/A4 Landscape/CustomersPayment.rdlc</c>.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed record CustomerPaymentRow(
    Guid CustomerUid, string CustomerName, string CustomerCode,
    Guid EntryUid,
    DateTimeOffset ReceivedAtUtc, DateOnly BusinessDay,
    string Description, string Reference,
    Money Amount,
    string TakenBy, string Computer) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode);

/// <summary>
/// One customer’s purchases, by VALUE — how many sales a customer has, and what they came to. Rendered on a fixed A4 layout by
/// <c>Sellyplus.Infrastructure/Reporting/Rdlc/A4 Landscape/CustomersPurchase.rdlc</c>.
/// </summary>
/// <param name="GroupName">The customer’s group — the grouping level of the report.</param>
/// <param name="Sales">How many NON-VOID sales the customer has — the count an order-based forecast is averaged over.</param>
/// <param name="Net">
/// What those sales came to, EXCLUDING VAT.
/// </param>
/// <param name="Returns">What has been refunded to the customer in the window, EXCLUDING VAT — a separate fact, never netted into <paramref name="Net"/> quietly.</param>
/// <param name="FirstDay">The first sale’s business day in the window (inclusive) — so the printed report says what window it was drawn for.</param>
/// <param name="LastDay">The last sale’s business day in the window (inclusive).</param>
[EditionFeature(Feature.Customers)]
public sealed record CustomerPurchaseRow(
    Guid CustomerUid, string CustomerName, string CustomerCode,
    string GroupName,
    int Sales, Money Net, Money Returns,
    DateOnly FirstDay, DateOnly LastDay) : CustomerReportRow(CustomerUid, CustomerName, CustomerCode)
{
    /// <summary>
    /// The average order, excluding VAT — <see cref="Net"/> over <see cref="Sales"/>, the per-basket figure an order-based forecast is built on. Zero when the customer sold nothing.
    /// </summary>
    public Money AverageSale => Sales is 0 ? Money.Zero(Net.Currency) : Net.Divide(Sales);

    /// <summary>
    /// The average number of DAYS BETWEEN a customer’s sales, over the window actually held — the ((<see cref="LastDay"/> − <see cref="FirstDay"/>)
    /// days) ÷ (<see cref="Sales"/> − 1). That is SALES, apart — the frequency a restocking forecast is built from. Null when there are fewer than two sales, because a single sale (or none) has no interval to average.
    /// </summary>
    public decimal? AverageDaysBetweenSales => Sales >= 2 ? (decimal)(LastDay.DayNumber - FirstDay.DayNumber) / (Sales - 1) : null;
}
