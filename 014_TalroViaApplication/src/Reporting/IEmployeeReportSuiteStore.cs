using TalroVia.Core.Editions;

namespace TalroVia.Application.Reporting;

/// <summary>
/// The employee-report suite's read side — six lists, one shape (sql/090). Nothing here is
/// derived: every column is a ledger fact (the acting user, the approver, a time, a reason, an amount) and
/// every figure is a sum of those facts. Read-only; no table the ledger owns is touched from here.
/// </summary>
#pragma warning disable CA1040
[EditionFeature(Feature.Reports)]
public interface IEmployeeReportSuiteStore
{
    /// <summary>
    /// One request returns all six lists, read from the ledger without writing to it.
    /// </summary>
    EmployeeReportSuite Read(EmployeeReportRequest request);
}
#pragma warning restore CA1040
