/*
 * Cancels a stock transfer after checking that a reason was given, that the transfer exists and
 * that its status still allows cancellation. The writer performs the cancellation and returns the
 * outcome. On Applied, an audit event records the old status and the cancellation reason. Refusals
 * return a TransferOutcome with the verdict, an empty uid and document number, InTransit status
 * and zero lines.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.MultiLocation)]
public sealed class CancelTransferOperation
    : GuardedOperation<CancelTransfer, TransferOutcome>
{
    private readonly ITransferWriter writer;
    private readonly ITransferStore transfers;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public CancelTransferOperation(
        ITransferWriter writer,
        ITransferStore transfers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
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

    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryTransferCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        CancelTransfer request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The reason is checked before the store lookup, so a null, empty or whitespace-only
        // reason gives RefusedNoReason even when the transfer uid is unknown.
        if (string.IsNullOrWhiteSpace(request.Reason))
        {
            return new TransferOutcome(TransferVerdict.RefusedNoReason, Guid.Empty,
                string.Empty, TransferStatus.InTransit, 0);
        }
        // An unknown uid and a status that TransferLifecycle.CanCancel rejects both give the same
        // RefusedNotPending verdict.
        StockTransfer? transfer = transfers.Find(request.TransferUid);
        if (transfer is null)
        {
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        if (!TransferLifecycle.CanCancel(transfer.Status))
        {
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        // The reason goes to the writer and is repeated in the audit after value, so both places
        // carry the same text.
        TransferOutcome outcome = await writer
            .CancelAsync(actor.UserUid, transfer, request.Reason, cancellationToken)
            .ConfigureAwait(false);
        // Non-Applied outcomes are returned as the writer produced them, with no audit event.
        if (outcome.Verdict != TransferVerdict.Applied)
        {
            return outcome;
        }
        // The before value is the status name as loaded, for example the enum member name that
        // ToString yields. The after value joins the document number, the word Cancelled and the
        // reason.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.TransferCancelled,
            EntityType = AuditEntityType.StockTransfer,
            EntityUid = transfer.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.FromText(transfer.Status.ToString()),
            AfterValue = AuditValue.FromText(
                FormattableString.Invariant($"{transfer.DocumentNumber} Cancelled reason={request.Reason}")),
        }, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}
