using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// What the drill-through shows for one statement line being opened: its postings, and whether the query
/// hit the ceiling and kept only the newest. The truncation flag exists so the screen can say 'showing the newest N
/// postings' rather than presenting a partial ledger as though it were everything.
/// </summary>
[EditionFeature(Feature.FinancialAccounts)]
public readonly record struct DrillThroughResult(IReadOnlyList<LedgerPostingRow> Postings, bool Truncated);

/// <summary>
/// Opens one statement line into its underlying postings.
///
/// An account that sits in profit and loss, and every cost code, answers only to report.view.profit.
/// Without that right the line reads as having no postings at all, which is what an empty result tells
/// the screen anyway.
///
/// Finance.View itself is still required first, because posting detail is the most revealing view in
/// the product.
/// </summary>
[EditionFeature(Feature.FinancialAccounts)]
public sealed class DrillThroughStatementLineOperation : GuardedOperation<DrillThroughRequest, DrillThroughResult>
{
    private readonly IFinancialStatementQuery _query;

    public DrillThroughStatementLineOperation(IFinancialStatementQuery query, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(audit);
        _query = query;
    }

    protected override PermissionKey RequiredPermission => Permissions.FinanceView;
    protected override OriginationClass Originates => OriginationClass.None;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Report;

    protected override Task<DrillThroughResult> ExecuteAsync(UserActor actor, DrillThroughRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        LedgerAccount? account = ChartOfAccounts.Find(request.AccountCode);
        // The cost-code test stands apart from the account lookup, so a code missing from the
        // chart of accounts is still gated when it is a cost code.
        if ((account is { } found && found.Type is AccountType.Income or AccountType.Expense) || FinancialStatements.IsCostCode(request.AccountCode))
        {
            // This is checked inside the operation, not through RequiredPermission, because only
            // profit-related lines need the extra right. Every other line opens with Finance.View
            // alone.
            if (!actor.Permissions.Has(Permissions.ReportViewProfit))
            {
                // Truncated is false so the hidden line looks like a line with no postings, not a
                // partial one.
                return Task.FromResult(new DrillThroughResult(Array.Empty<LedgerPostingRow>(), false));
            }
        }

        // The request's own BranchUid goes to the query, not the branch the operation was built
        // with. The limit is passed through, and the query reports whether it stopped there.
        var (postings, truncated) = _query.PostingsFor(request.AccountCode, request.Range, request.BranchUid, request.Limit);
        return Task.FromResult(new DrillThroughResult(postings, truncated));
    }
}
