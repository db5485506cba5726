/*
 * Builds a balance sheet as at the request range's end date, with an optional prior sheet, behind
 * the guarded-operation checks. The ledger as at that date and a rollup from the financial-year
 * start up to that date both go into FinancialStatements.BalanceSheetOf. The comparison path
 * repeats those two queries as at the prior range's end. Coverage is worked out from the current
 * ledger only, so the prior sheet brings no coverage of its own.
 */
namespace TalroVia.Application.Finance;

using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

/// <summary>
/// Balance sheet as at the range's end date, with the current financial year's result from its start to that date,
/// and the prior sheet when a comparison is asked for.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public sealed class ViewBalanceSheetOperation(
    IFinancialStatementQuery query,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    Currency currency,
    Func<DateOnly, DateOnly> financialYearStart)
    : GuardedOperation<StatementRequest, StatementResult<BalanceSheet>>(
        audit ?? throw new ArgumentNullException(nameof(audit)), branchUid, registerUid, branchRole: null)
{
    private readonly IFinancialStatementQuery query = query ?? throw new ArgumentNullException(nameof(query));
    private readonly Currency currency = currency;
    /// <summary>
    /// Called with each as-at date to get the start date of that sheet's current-year rollup.
    /// </summary>
    private readonly Func<DateOnly, DateOnly> financialYearStart = financialYearStart ?? throw new ArgumentNullException(nameof(financialYearStart));

    protected override PermissionKey RequiredPermission => Permissions.FinanceViewBalanceSheet;

    /// <summary>
    /// The profit-view permission is required in addition to the balance-sheet one, because the
    /// sheet includes the current-year rollup.
    /// </summary>
    protected override PermissionKey? AlsoRequiredPermission => Permissions.ReportViewProfit;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StatementResult<BalanceSheet>> ExecuteAsync(
        UserActor actor, StatementRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Only the range's end is used for the current sheet; From matters only when a prior range
        // is derived.
        DateOnly asAt = request.Range.To;
        AccountRollup ledger = this.query.AsAt(asAt, request.BranchUid);
        AccountRollup currentYear = this.query.Rollup(new ReportRange(this.financialYearStart(asAt), asAt), request.BranchUid);
        BalanceSheet statement = FinancialStatements.BalanceSheetOf(ledger, asAt, currentYear, this.currency);
        BalanceSheet? prior = null;
        // The pattern both tests for a prior range and binds its end date, so a None comparison or
        // an empty range skips the prior sheet.
        if (ComparisonRanges.Prior(request.Range, request.Compare) is { To: { } priorAsAt } range)
        {
            // The prior sheet is built as at the prior range's end, with that date's own financial-year start.
            AccountRollup priorLedger = this.query.AsAt(priorAsAt, request.BranchUid);
            AccountRollup priorCurrentYear = this.query.Rollup(
                new ReportRange(this.financialYearStart(priorAsAt), priorAsAt), request.BranchUid);
            prior = FinancialStatements.BalanceSheetOf(priorLedger, priorAsAt, priorCurrentYear, this.currency);
        }

        return Task.FromResult(
            new StatementResult<BalanceSheet>(statement, StatementOperations.CoverageOf(ledger, this.currency), prior));
    }
}
