/*
 * Checks a stock transfer receipt against the stored transfer and hands it to the transfer writer
 * only if every line passes. It also records audit events once the writer applies the receipt. The
 * method looks up the transfer, then checks its status, then the request's line list, then each
 * line in turn. Any failed check returns a refused outcome at once, so the writer is never called
 * and nothing is audited. A writer result other than Applied is passed back unchanged and is not
 * audited. An applied one produces a TransferReceived event, followed by one
 * TransferDiscrepancyRecorded event if any line came in short.
 */
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using TalroVia.Application.Security;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Record what actually arrived. Only a
/// confirmed or partially received transfer can be received, and an
/// empty line list is refused. A line reporting less than is still
/// outstanding marks a discrepancy; one left awaiting a count needs a
/// stated cause. A receipt that would push more in than left is
/// refused.
/// </summary>
[EditionFeature(Feature.StockTransfer)]
public sealed class ReceiveTransferOperation : GuardedOperation<TransferReceipt, TransferOutcome>
{
    /// <summary>
    /// The writer performs the receipt; the store is used here only to load the transfer and its
    /// lines for checking.
    /// </summary>
    private readonly ITransferWriter writer;
    private readonly ITransferStore transfers;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public ReceiveTransferOperation(
        ITransferWriter writer,
        ITransferStore transfers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        // Only the three services are null-checked; the branch and register identifiers are stored
        // as given and copied onto every audit event.
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(audit);

        this.writer = writer;
        this.transfers = transfers;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.InventoryTransferReceive;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.StockTransfer;

    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        TransferReceipt request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A missing transfer gets the same RefusedNotInTransit verdict as one in the wrong status,
        // so callers cannot tell the two apart.
        StockTransfer? transfer = transfers.Find(request.TransferUid);

        if (transfer is null)
        {
            // Every refusal in this method has the same shape: empty identifiers, empty text,
            // InTransit status and zero lines moved. Only the verdict carries meaning.
            return new TransferOutcome(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
        }

        // Only in-transit or partially received transfers accept stock; any other status is refused
        // before the lines are examined.
        if (transfer.Status is not (TransferStatus.InTransit or TransferStatus.PartiallyReceived))
        {
            return new TransferOutcome(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
        }

        if (request.Lines.Count == 0)
        {
            return new TransferOutcome(TransferVerdict.RefusedNoLines, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
        }

        // Indexes the transfer's own lines by Uid. A request line naming the same Uid twice is
        // checked twice against the same outstanding amount, because this map is never updated
        // during the loop.
        Dictionary<Guid, TransferLine> ours = transfer.Lines.ToDictionary(line => line.Uid);
        bool hasDiscrepancy = false;

        // The first line that fails ends the whole call, so a receipt is either checked in full or
        // refused.
        foreach (TransferReceiptLine given in request.Lines)
        {
            if (!ours.TryGetValue(given.LineUid, out TransferLine? line))
            {
                return new TransferOutcome(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
            }

            // A line with no dispatched quantity was never sent and cannot be received.
            if (line.Dispatched is not { } sent)
            {
                return new TransferOutcome(TransferVerdict.RefusedNotInTransit, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
            }

            // Amount still expected: a line already partly received uses its recorded Shortfall,
            // otherwise the full dispatched quantity. For example, 10 dispatched and none received
            // gives 10.
            var shortfall = line.IsReceived ? line.Shortfall : sent;

            // An unspecified or negative quantity is refused under the over-receipt verdict.
            if (!given.Received.IsSpecified || given.Received.IsNegative)
            {
                return new TransferOutcome(TransferVerdict.RefusedOverReceipt, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
            }

            // Quantities are compared as scaled base units, so different units of measure compare
            // correctly. With 10 outstanding, receiving 12 is refused here.
            if (given.Received.ToBase().ScaledUnits > shortfall.ToBase().ScaledUnits)
            {
                return new TransferOutcome(TransferVerdict.RefusedOverReceipt, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
            }

            // Any amount below what is outstanding, including zero, counts as a discrepancy. A
            // reason is required only when the shortfall is to be left in transit.
            if (given.Received.ToBase().ScaledUnits != shortfall.ToBase().ScaledUnits)
            {
                hasDiscrepancy = true;

                if (given.Disposition == ShortfallDisposition.LeaveInTransit && string.IsNullOrWhiteSpace(given.DiscrepancyReason))
                {
                    return new TransferOutcome(TransferVerdict.RefusedNoDiscrepancyReason, Guid.Empty, "", TransferStatus.InTransit, 0, Guid.Empty, null);
                }
            }
        }

        TransferOutcome result = await writer
            .ReceiveAsync(actor.UserUid, registerUid, transfer, request, cancellationToken)
            .ConfigureAwait(false);

        // The writer may still refuse; its outcome goes back unchanged and no audit is written.
        if (result.Verdict != TransferVerdict.Applied)
        {
            return result;
        }

        // The before value is the status loaded before the write. The after value joins the
        // document number, new status and lines moved, formatted with the invariant culture.
        await audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.TransferReceived,
            EntityType = AuditEntityType.StockTransfer,
            EntityUid = transfer.Uid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,

            BeforeValue = AuditValue.FromText(transfer.Status.ToString()),
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"{transfer.DocumentNumber} {result.Status} lines={result.LinesMoved}")),
        }, cancellationToken)
        .ConfigureAwait(false);

        // One discrepancy event covers the whole receipt, however many lines were short.
        if (hasDiscrepancy)
        {
            await audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.TransferDiscrepancyRecorded,
                EntityType = AuditEntityType.StockTransfer,
                EntityUid = transfer.Uid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(transfer.DocumentNumber),
            }, cancellationToken)
            .ConfigureAwait(false);
        }

        return result;
    }
}
