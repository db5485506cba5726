using TalroVia.Application.Finance;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Reporting;

/// <summary>
/// One page of customer credit that has been given. This is just a receipt for a credit sale, so it
/// is not a take, and counting it in takings would count everyone who has simply bought on ticket.
/// </summary>
[EditionFeature(Feature.Reports2)]
public readonly record struct CustomerPaymentsPage(
    IReadOnlyList<CustomerPaymentRow> Rows,
    int RowsFound,
    Money Total,
    Money CreditGiven,
    CustomerPaymentPeak? Biggest)
{
    /// <summary>
    /// A default instance of this struct has null Rows, so this reads it as an empty list rather
    /// than throwing; callers should list through here.
    /// </summary>
    public IReadOnlyList<CustomerPaymentRow> Listed => Rows ?? [];
}

/// <summary>The bill book, read one account at a time. Credit is still due <b>today</b>, whatever it says on the bill.</summary>
[EditionFeature(Feature.Reports2)]
public readonly record struct CustomerAgeingPage(
    IReadOnlyList<CustomerAgeingRow> Rows,
    int RowsFound,
    BillAgeing Shop,
    CustomerWait? Longest)
{
    /// <summary>
    /// Same guard as on the payments page: a default page has null Rows, and this gives an empty
    /// list in its place.
    /// </summary>
    public IReadOnlyList<CustomerAgeingRow> Listed => Rows ?? [];
}

/// <summary>
/// Everyone past their own agreed days. Past their <b>agreed days</b>, not the date on the bill. An
/// account that never had an agreed number of days cannot be measured, so it is never on these rows.
/// </summary>
[EditionFeature(Feature.Reports2)]
public readonly record struct CustomerOverduePage(
    IReadOnlyList<OverdueCustomerRow> Rows,
    int RowsFound,
    BillAgeing Overdue,
    Money OwedInAll,
    CustomerWait? Longest)
{
    /// <summary>
    /// A default page has null Rows; this turns that into an empty list so a page with nothing
    /// found can still be walked.
    /// </summary>
    public IReadOnlyList<OverdueCustomerRow> Listed => Rows ?? [];
}

/// <summary>
/// What to report on, and the depth to report it at.
///
/// <para><b>The area is the one from <see cref="ReportFilter"/></b>: a till, a cashier and the rest.</para>
///
/// <para>The caller names the depth it will show in <see cref="RowLimit"/>; the <c>For</c> helpers use
/// <see cref="ShippedRowLimit"/>.</para>
///
/// <para><see cref="Range"/> is the window, and <see cref="AsAt"/> is its end. <see cref="IsComparison"/>
/// marks a request for a second range to set beside this one; the <c>For</c> helpers leave it off.</para>
/// </summary>
[EditionFeature(Feature.Reports2)]
public readonly record struct CustomerReportRequest(
    CustomerReportKind Kind,
    ReportFilter Filter,
    int RowLimit)
{
    /// <summary>One screenful of rows.</summary>
    public const int ShippedRowLimit = 200;

    /// <summary>
    /// Uses ShippedRowLimit, so a caller wanting a different depth has to build the request
    /// directly.
    /// </summary>
    public static CustomerReportRequest For(CustomerReportKind kind, ReportFilter filter)
        => new(kind, filter, ShippedRowLimit);

    /// <summary>
    /// Everybody's for <paramref name="range"/>: one long, unfiltered report.
    /// </summary>
    public static CustomerReportRequest For(CustomerReportKind kind, ReportRange range)
        => new(kind, ReportFilter.Unfiltered(range), ShippedRowLimit);

    /// <summary>The window, and the end it reports to.</summary>
    public ReportRange Range => Filter.Range;

    /// <summary>
    /// Not set by either For helper, so it stays false unless the caller sets it with an init; the
    /// positional constructor does not take it.
    /// </summary>
    public bool IsComparison { get; init; }

    /// <summary>The day the ageing runs to: the end of the window.</summary>
    public DateOnly AsAt => Filter.Range.To;
}
