using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Finance;

/// <summary>
/// The operations that lay the three statements and the cash-flow attribution out as grids, plus the
/// drill-through that opens one line into the postings behind it.
///
/// CoverageOf reports, alongside the balances, the difference left over and the account codes that no
/// statement section classifies, so the statement carries those facts rather than hiding them.
/// </summary>
[EditionFeature(Feature.FinancialAccounts)]
public sealed class StatementOperations
{
    public StatementOperations(
        IFinancialStatementQuery query,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        Func<DateOnly, DateOnly> financialYearStart)
    {
        // Every statement operation is built on the same query, audit writer, branch and register,
        // so the grids and the drill-through read one ledger under one audit trail.
        TrialBalance = new ViewTrialBalanceOperation(query, audit, branchUid, registerUid, currency);
        ProfitAndLoss = new ViewProfitAndLossOperation(query, audit, branchUid, registerUid, currency);
        // Only the balance sheet needs the financial-year start, turning a day into the start of
        // the year that holds it.
        BalanceSheet = new ViewBalanceSheetOperation(query, audit, branchUid, registerUid, currency, financialYearStart);
        CashFlow = new ViewCashFlowOperation(query, audit, branchUid, registerUid, currency);
        // The drill-through takes no currency because it returns raw posting rows, not totals in
        // Money.
        DrillThrough = new DrillThroughStatementLineOperation(query, audit, branchUid, registerUid);
    }

    public ViewTrialBalanceOperation TrialBalance { get; }
    public ViewProfitAndLossOperation ProfitAndLoss { get; }
    public ViewBalanceSheetOperation BalanceSheet { get; }
    public ViewCashFlowOperation CashFlow { get; }
    public DrillThroughStatementLineOperation DrillThrough { get; }

    /// <summary>
    /// The difference is kept in scaled units inside the rollup and is turned into Money only here,
    /// in the statement's currency.
    /// </summary>
    internal static StatementCoverage CoverageOf(AccountRollup rollup, Currency currency) =>
        new(rollup.Balances, Money.FromScaledUnits(rollup.Difference, currency), rollup.UnclassifiedCodes());
}
