namespace TalroVia.Application.Reporting;

/// <summary>
/// The six staff-performance lists of one <see cref="EmployeeReportSuite"/>. Every column is a ledger
/// fact and every figure a sum of ledger facts.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum EmployeeReport
{
    /// <summary>
    /// Numbered from one; each value is one of the suite's lists.
    /// </summary>
    SalesByStaff = 1,
    Discounts = 2,
    Returns = 3,
    Voids = 4,
    Approvals = 5,
    SignIns = 6,
}
