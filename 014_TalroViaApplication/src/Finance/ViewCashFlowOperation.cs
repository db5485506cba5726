/*
 * Produces a cash-flow statement for the request range from the cash movements inside it. The
 * movements sit between cash-and-bank totals read from the ledger as at the day before the range
 * and as at its last day. The closing ledger also supplies the coverage, and no prior statement is
 * returned.
 */
namespace TalroVia.Application.Finance;

using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>
/// Cash flow over the range: the cash movements between the opening cash (as at the day before the range) and the
/// closing cash (as at its end).
/// </summary>
[EditionFeature(Feature.AdvancedReporting)]
public sealed class ViewCashFlowOperation(
    IFinancialStatementQuery query,
    IAuditWriter audit,
    Guid branchUid,
    Guid? registerUid,
    Currency currency)
    : GuardedOperation<StatementRequest, StatementResult<CashFlow>>(
        audit ?? throw new ArgumentNullException(nameof(audit)), branchUid, registerUid, branchRole: null)
{
    private readonly IFinancialStatementQuery query = query ?? throw new ArgumentNullException(nameof(query));
    private readonly Currency currency = currency;

    protected override PermissionKey RequiredPermission => Permissions.FinanceViewCashFlow;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<StatementResult<CashFlow>> ExecuteAsync(
        UserActor actor, StatementRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // Opening cash is taken as at the day before From, so movements dated on From itself fall
        // inside the flow and not in the opening figure.
        Money openingCash = this.query.AsAt(request.Range.From.AddDays(-1), request.BranchUid)
            .TotalOf(Domain.Finance.StatementSection.CashAndBank, this.currency);
        // This rollup is kept because it supplies both the closing cash and the coverage.
        AccountRollup rollup = this.query.AsAt(request.Range.To, request.BranchUid);
        Money closingCash = rollup.TotalOf(Domain.Finance.StatementSection.CashAndBank, this.currency);
        CashFlow flow = FinancialStatements.CashFlowOf(
            this.query.CashMovements(request.Range, request.BranchUid), request.Range, openingCash, closingCash, this.currency);

        // Prior is always null here, and the request's comparison choice is not read.
        return Task.FromResult(new StatementResult<CashFlow>(
            flow, StatementOperations.CoverageOf(rollup, this.currency), null));
    }
}
