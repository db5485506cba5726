/*
 * Amends the lines of an existing stock transfer. It looks the transfer up by uid, checks that its
 * status allows amendment and that the new lines pass the product guards, then hands the change to
 * the transfer writer. An audit event is written only when the writer reports Applied. Each
 * refusal returns a TransferOutcome that carries the verdict with an empty uid and document
 * number, InTransit status and zero lines moved. The audit writer, branch and register are shared
 * with the GuardedOperation base and also kept here for the audit event.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Inventory;

[EditionFeature(Feature.MultiLocation)]
public sealed class AmendTransferOperation
    : GuardedOperation<AmendTransfer, TransferOutcome>
{
    private readonly ITransferWriter writer;
    private readonly ITransferStore transfers;
    private readonly IStockedProductQuery products;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public AmendTransferOperation(
        ITransferWriter writer,
        ITransferStore transfers,
        IStockedProductQuery products,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(products);
        ArgumentNullException.ThrowIfNull(audit);
        this.writer = writer;
        this.transfers = transfers;
        this.products = products;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>
    /// This is the same transfer-create permission key that the cancel and dispatch operations
    /// declare.
    /// </summary>
    protected override PermissionKey RequiredPermission =>
        Permissions.InventoryTransferCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        AmendTransfer request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // A missing transfer and a transfer whose status forbids amendment both give
        // RefusedNotPending, so a caller cannot tell the two cases apart from the verdict.
        StockTransfer? transfer = transfers.Find(request.TransferUid);
        if (transfer is null)
        {
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        if (!TransferLifecycle.CanAmend(transfer.Status))
        {
            return new TransferOutcome(TransferVerdict.RefusedNotPending, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        // TransferGuards.Lines returns null when every requested line is acceptable; otherwise it
        // returns the refusal verdict, which is passed straight back.
        TransferVerdict? lines = TransferGuards.Lines(products, request.Lines);
        if (lines is not null)
        {
            return new TransferOutcome(lines.Value, Guid.Empty, string.Empty,
                TransferStatus.InTransit, 0);
        }
        TransferOutcome outcome = await writer
            .AmendAsync(actor.UserUid, transfer, request, cancellationToken)
            .ConfigureAwait(false);
        // Any result from the writer other than Applied is returned unchanged and leaves no audit
        // record.
        if (outcome.Verdict != TransferVerdict.Applied)
        {
            return outcome;
        }
        // The before text uses the line count of the transfer as it was loaded from the store, and
        // the after text uses LinesMoved from the writer's outcome. For example, three stored
        // lines amended to five give "lines=3" and "lines=5" after the document number. Invariant
        // formatting keeps the numbers independent of culture.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.TransferRaised,
            EntityType = AuditEntityType.StockTransfer,
            EntityUid = transfer.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            BeforeValue = AuditValue.FromText(
                FormattableString.Invariant($"{transfer.DocumentNumber} lines={transfer.Lines.Count}")),
            AfterValue = AuditValue.FromText(
                FormattableString.Invariant($"{transfer.DocumentNumber} lines={outcome.LinesMoved}")),
        }, cancellationToken).ConfigureAwait(false);
        return outcome;
    }
}
