using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

/// <summary>Approves a pending stock transfer, appending the decision's ledger rows. Edition-gated.</summary>
/// <remarks>
/// Approving a pending move is separate from recording one. Re-evaluation happens inside
/// <see cref="ITransferWriter.ApproveAsync"/>; this operation is edge-validated only.
/// </remarks>
[EditionFeature(Feature.StockTransfers)]
public sealed class ApproveTransferOperation : GuardedOperation<ApproveTransfer, TransferOutcome>
{
    private readonly ITransferWriter writer;
    private readonly ITransferStore transfers;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>Creates the operation.</summary>
    public ApproveTransferOperation(ITransferWriter writer, ITransferStore transfers, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(audit);
        this.writer = writer;
        this.transfers = transfers;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <inheritdoc/>
    protected override PermissionKey RequiredPermission => Permissions.ApproveStockTransfer;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.None;

    /// <inheritdoc/>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    /// <inheritdoc/>
    protected override async Task<TransferOutcome> ExecuteAsync(UserActor actor, ApproveTransfer request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An unknown transfer is refused with an empty uid, an empty document number and a Requested
        // status as placeholders, because there is no real transfer to report.
        var transfer = transfers.Find(request.TransferUid);
        if (transfer is null)
        {
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, "", TransferStatus.Requested, 0);
        }

        // Edge-validate only; the authoritative re-evaluation happens in the writer.
        if (!TransferLifecycle.CanApprove(transfer.Status))
        {
            // A transfer that is no longer approvable gets the same verdict as an unknown one, so
            // callers cannot tell these two cases apart.
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, "", TransferStatus.Requested, 0);
        }

        // The requester may not approve their own transfer.
        if (transfer.RequestedByUid == actor.UserUid)
        {
            return new TransferOutcome(TransferVerdict.RefusedApprovalRequired, Guid.Empty, "", TransferStatus.Requested, 0);
        }

        // The writer re-checks the transfer's state itself, because it may have changed between
        // the lookup and this call.
        var outcome = await writer.ApproveAsync(actor.UserUid, transfer, request.RuleUid, cancellationToken).ConfigureAwait(false);

        // Only an applied approval is audited; refusals from the writer are returned unchanged and
        // write no audit row.
        if (outcome.Verdict == TransferVerdict.Applied)
        {
            await audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.TransferApproved,
                EntityType = AuditEntityType.StockTransfer,
                EntityUid = transfer.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                BeforeValue = AuditValue.FromText(transfer.Status.ToString()),
                AfterValue = AuditValue.FromText(FormattableString.Invariant($"{transfer.DocumentNumber} Approved rule={request.RuleUid?.ToString("N") ?? "none"}")),
            }, cancellationToken).ConfigureAwait(false);
        }

        return outcome;
    }
}
