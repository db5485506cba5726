/*
 * Builds a profit-and-loss statement from the rollup of the request range, and a second one over
 * the prior range when a comparison applies. Both go through FinancialStatements.ProfitAndLossOf
 * with the same currency and the same profit-visibility flag. Coverage is derived from the current
 * rollup only.
 */
namespace TalroVia.Application.Finance;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

/// <summary>
/// Profit and Loss over the request's range, with the prior period's statement when a comparison is asked for. The
/// profit lines are shown only to an actor who also holds the profit-view permission.
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public sealed class ViewProfitAndLossOperation(
    IFinancialStatementQuery query,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    Currency currency)
    : GuardedOperation<StatementRequest, StatementResult<ProfitAndLoss>>(
        audit ?? throw new ArgumentNullException(nameof(audit)), branchUid, registerUid, branchRole: null)
{
    private readonly IFinancialStatementQuery query = query ?? throw new ArgumentNullException(nameof(query));
    private readonly Currency currency = currency;

    protected override PermissionKey RequiredPermission => Permissions.FinanceViewProfitAndLoss;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StatementResult<ProfitAndLoss>> ExecuteAsync(
        UserActor actor, StatementRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        AccountRollup rollup = this.query.Rollup(request.Range, request.BranchUid);
        // This operation does not override AlsoRequiredPermission; instead the profit-view
        // permission is read here and passed on to the builder as a flag.
        bool showProfit = actor.Permissions.Has(Permissions.ReportViewProfit);
        ProfitAndLoss statement = FinancialStatements.ProfitAndLossOf(rollup, request.Range, this.currency, showProfit);
        ProfitAndLoss? prior = null;
        if (ComparisonRanges.Prior(request.Range, request.Compare) is { } range)
        {
            // The prior statement is built from its own rollup over the prior range, with the same
            // flag, so it shows profit lines exactly when the current one does.
            prior = FinancialStatements.ProfitAndLossOf(this.query.Rollup(range, request.BranchUid), range, this.currency, showProfit);
        }

        return Task.FromResult(
            new StatementResult<ProfitAndLoss>(statement, StatementOperations.CoverageOf(rollup, this.currency), prior));
    }
}
