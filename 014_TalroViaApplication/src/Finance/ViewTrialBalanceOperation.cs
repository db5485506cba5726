/*
 * Returns the trial balance as at the request range's end date, built from the ledger rollup as at
 * that date. Only Range.To and BranchUid are read from the request. Unlike the other statement
 * views, the result is a bare TrialBalance with no coverage and no prior statement.
 */
namespace TalroVia.Application.Finance;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// Trial balance as at the range's end date, read off <see cref="FinancialStatements.TrialBalanceOf"/> over the ledger
/// as at that date.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public sealed class ViewTrialBalanceOperation(
    IFinancialStatementQuery query,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    Currency currency)
    : GuardedOperation<StatementRequest, TrialBalance>(
        audit ?? throw new ArgumentNullException(nameof(audit)), branchUid, registerUid, branchRole: null)
{
    private readonly IFinancialStatementQuery query = query ?? throw new ArgumentNullException(nameof(query));
    private readonly Currency currency = currency;

    protected override PermissionKey RequiredPermission => Permissions.FinanceView;

    /// <summary>
    /// Both the general finance-view permission and the profit-view permission are required.
    /// </summary>
    protected override PermissionKey? AlsoRequiredPermission => Permissions.ReportViewProfit;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<TrialBalance> ExecuteAsync(UserActor actor, StatementRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The same end date goes to the query and to TrialBalanceOf, so the statement's date
        // matches the ledger it reads.
        return Task.FromResult(
            FinancialStatements.TrialBalanceOf(this.query.AsAt(request.Range.To, request.BranchUid), request.Range.To, this.currency));
    }
}
