/*
 * Records a supplier purchase bill after checks beyond the base permission gate, hands the write
 * to an IPurchaseBillWriter, and builds the audit trail for the result. Every extra permission
 * check runs before the writer is called, so a refused request writes nothing. Audit events come
 * from SuccessAudits. They go to the writer as a callback when it commits audits inside its own
 * transaction. Otherwise they are written after the call returns, and only for an applied,
 * non-replayed outcome.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The guarded purchase-recording operation. Gates: lock guard →
/// <see cref="Permissions.PurchaseBillCreate"/> → money-out (when paid from
/// the drawer) requires <see cref="Permissions.CashOut"/>; serial intake under
/// the bill requires <see cref="Permissions.InventorySerialManage"/>;
/// receiving a purchase order (<see cref="RecordPurchase.OrderUid"/> set)
/// requires <see cref="Permissions.PurchaseReceive"/>.
/// </summary>
public sealed class RecordPurchaseOperation : GuardedOperation<RecordPurchase, PurchaseOutcome>
{
    private readonly IPurchaseBillWriter bills;
    private readonly IAuditWriter audit;
    /// <summary>
    /// The branch and register are kept here as well because SuccessAudits stamps both on every
    /// event it builds.
    /// </summary>
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <inheritdoc cref="GuardedOperation{TRequest,TResult}(IAuditWriter, Guid, Guid?, BranchRoleSource?)"/>
    public RecordPurchaseOperation(IPurchaseBillWriter bills, IAuditWriter audit, Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(audit);
        this.bills = bills;
        // This writer is used only on the post-commit path, where success events are written one
        // by one after the bill write returns.
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseBillCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override async Task<PurchaseOutcome> ExecuteAsync(
        UserActor actor, RecordPurchase request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Cash-out is needed only when money actually leaves the drawer: a drawer payment of zero
        // scaled units passes without it, and so does any non-drawer payment.
        if (request.PaidFromCashDrawer
            && request.AmountPaid.ScaledUnits > 0
            && !actor.Permissions.Has(Permissions.CashOut))
        {
            // Each refusal carries the currency of AmountPaid, so the refused outcome has a
            // currency even when nothing was paid.
            return PurchaseOutcome.Refused(PurchaseVerdict.DrawerNotPermitted, request.AmountPaid.Currency);
        }

        if (request.HasDevices && !actor.Permissions.Has(Permissions.InventorySerialManage))
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.DevicesNotPermitted, request.AmountPaid.Currency);
        }

        // Receiving a supplier order is a distinct gate: creating a bill is
        // not receiving one.
        if (request.OrderUid is not null && !actor.Permissions.Has(Permissions.PurchaseReceive))
        {
            return PurchaseOutcome.Refused(PurchaseVerdict.OrderNotPermitted, request.AmountPaid.Currency);
        }

        // Audits commit inside the sink's transaction when the sink
        // advertises that capability; otherwise they are written after commit.
        bool sinkAudits = bills is IWritesAuditWithinTransaction within && within.AuditsWithinTransaction;
        IPurchaseBillWriter sink = bills;
        // The with-expression builds a new request holding the callback, and the writer calls it
        // with the outcome it wrote. The original request is kept for the post-commit path.
        RecordPurchase submitted = sinkAudits
            ? request with { AuditWithin = written => SuccessAudits(actor, request, written) }
            : request;
        PurchaseOutcome outcome = await sink.RecordAsync(actor.UserUid, submitted, cancellationToken)
            .ConfigureAwait(false);

        // A refused or replayed outcome adds no events, so a repeated submission does not
        // duplicate the trail. A sink that already audited inside its transaction is also skipped.
        if (outcome.Applied && !outcome.Replayed && !sinkAudits)
        {
            foreach (var evt in SuccessAudits(actor, request, outcome))
            {
                await audit.WriteAsync(evt, cancellationToken).ConfigureAwait(false);
            }
        }

        return outcome;
    }

    /// <summary>Audit events for one applied bill — written after commit, or
    /// handed to the sink through <c>AuditWithin</c> to commit inside its
    /// transaction. Each event carries the branch and register.</summary>
    private List<AuditEvent> SuccessAudits(
        UserActor actor, RecordPurchase request, PurchaseOutcome outcome)
    {
        var audits = new List<AuditEvent>();
        // A null device list counts as no intake, so only the receipt, bill and optional payment
        // events remain.
        foreach (var intake in outcome.Devices ?? Array.Empty<DeviceIntaked>())
        {
            // A device with no prior state is a first receipt, logged as PurchaseReceived with an
            // absent before value. One with a prior state is logged as SerialChanged from that
            // text.
            audits.Add(new AuditEvent
            {
                Action = intake.Before is null ? AuditAction.PurchaseReceived : AuditAction.SerialChanged,
                EntityType = AuditEntityType.Serial,
                EntityUid = intake.SerialUid,
                ActorUid = actor.UserUid,
                BeforeValue = intake.Before is null ? AuditValue.Absent : AuditValue.FromText(intake.Before),
                AfterValue = AuditValue.FromText(intake.After),
                // The receipt, so every device under one bill is traceable to it.
                Reason = outcome.ReceiptNumber,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                OnlineState = AuditOnlineState.Online,
            });
        }

        // The goods-receipt event is always added, one per applied bill, and its text links the
        // receipt number to the bill's document number.
        audits.Add(new AuditEvent
        {
            Action = AuditAction.PurchaseReceived,
            EntityType = AuditEntityType.GoodsReceipt,
            EntityUid = outcome.ReceiptUid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{outcome.ReceiptNumber} lines={request.Lines.Count} quick={outcome.DocumentNumber}")),
        });

        audits.Add(new AuditEvent
        {
            Action = AuditAction.BillEntered,
            EntityType = AuditEntityType.Bill,
            EntityUid = outcome.BillUid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{outcome.DocumentNumber} lines={request.Lines.Count} total={outcome.Total.ScaledUnits} outstanding={outcome.Outstanding.ScaledUnits} receipt={outcome.ReceiptNumber} duplicate_of={outcome.DuplicateOfDocumentNumber}")),
        });

        // A supplier-payment event is added only when the outcome carries a payment uid.
        if (outcome.PaymentUid != Guid.Empty)
        {
            // The whole paid amount is recorded as allocated to this bill with no advance, and
            // OverdraftAudit.Suffix appends any overdraft details to the text.
            audits.Add(new AuditEvent
            {
                Action = AuditAction.SupplierPaid,
                EntityType = AuditEntityType.PartyLedgerEntry,
                EntityUid = outcome.PaymentUid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant($"{outcome.PaymentNumber} supplier={request.SupplierUid:N} amount={request.AmountPaid.ScaledUnits} allocated={request.AmountPaid.ScaledUnits} advance=0 drawer={request.PaidFromCashDrawer} bill={outcome.DocumentNumber}{OverdraftAudit.Suffix(outcome.OverdrawnFrom, request.AmountPaid, request.AccountUid, request.PaidFromCashDrawer)}")),
            });
        }

        // Events come out in a fixed order: device intakes, then the goods receipt, then the bill,
        // then any payment.
        return audits;
    }
}
