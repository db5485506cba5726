using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The customer report family's read side — eight reports, one shape (sql/087). Reads only:
/// the tables the ledger owns are never touched from here, and the one canonical receivables read
/// is the only source of a settlement or a debit.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface ICustomerReportSuiteStore
{
    /// <summary>
    /// Every read is bounded by limit; asAt fixes the day the ageing is measured from.
    /// </summary>
    CustomerAgeingPage ReadAgeing(ReportFilter filter, DateOnly asAt, int limit);
    /// <summary>
    /// Payments within the filter, at most limit rows.
    /// </summary>
    CustomerPaymentsPage ReadPayments(ReportFilter filter, int limit);
    CustomerReportPage<CustomerPurchaseRow> ReadPurchases(ReportFilter filter, int limit);

    /// <summary>
    /// Profit by product over the reader's visible sales. The total is the fold of the line
    /// figures the rows display, so the table foots. Returns net in by the same sums.
    /// The profit permission is the caller's to check.
    /// </summary>
    CustomerReportPage<CustomerProfitRow> ReadProfitability(ReportFilter filter, int limit);

    /// <summary>The canonical current position, ordered by how far over their limit each one is.</summary>
    CustomerReportPage<CustomerExposureRow> ReadExposure(
        ReportFilter filter, DateOnly asAt, int limit, CreditBreachPolicy businessDefault);

    /// <summary>The canonical position's receivable and due rows.</summary>
    CustomerOverduePage ReadOverdue(ReportFilter filter, DateOnly asAt, int limit, bool includeContacts);
    /// <summary>
    /// Customers first seen within the filter, at most limit rows.
    /// </summary>
    CustomerReportPage<NewCustomerRow> ReadNewCustomers(ReportFilter filter, int limit);

    /// <summary>The statement over the caller's own visibility.</summary>
    CustomerStatementPage ReadStatement(ReportFilter filter, int limit);
}
#pragma warning restore CA1040
