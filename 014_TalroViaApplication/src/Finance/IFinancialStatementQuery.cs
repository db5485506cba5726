/*
 * Gives the accounting statements their figures: account rollups over a range or as at one day,
 * cash movements by source, and paged postings, each optionally limited to one branch.
 */
using TalroVia.Application.Reporting;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Finance;

/// <summary>Reads the figures the financial statements are built from.</summary>
[EditionFeature(Feature.Accounting)]
public interface IFinancialStatementQuery
{
    AccountRollup Rollup(ReportRange range, Guid? branchUid);

    AccountRollup AsAt(DateOnly day, Guid? branchUid);

    IReadOnlyList<CashMovementBySource> CashMovements(ReportRange range, Guid? branchUid);

    (IReadOnlyList<LedgerPostingRow> Rows, bool HasMore) PostingsFor(int accountCode, ReportRange range, Guid? branchUid, int limit);
}
