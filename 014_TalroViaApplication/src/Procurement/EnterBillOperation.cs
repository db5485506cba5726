/*
 * Enters one supplier bill covering several receipts through a writer, once the guarded base
 * operation's permission check has passed. A drawer payment without cash-out permission is refused
 * before the writer is called. When the writer reports that it audits within its own transaction,
 * the request it receives carries a callback that builds the success events. Otherwise those same
 * events are written after the write returns. In both cases, no events are written for a refusal
 * or a replayed request.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Procurement;

/// <summary>
/// Enters one supplier invoice against several receipts at once. A successful bill is audited
/// inside the write when the writer supports it, otherwise right after the write.
/// </summary>
[EditionFeature(Feature.PurchasesAndStock)]
public sealed class EnterBillOperation : GuardedOperation<EnterBill, EnterBillOutcome>
{
    private readonly IBillAgainstReceiptsWriter bills;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public EnterBillOperation(
        IBillAgainstReceiptsWriter bills,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid)
        : base(audit, branchUid, registerUid)
    {
        ArgumentNullException.ThrowIfNull(bills);
        ArgumentNullException.ThrowIfNull(audit);
        this.bills = bills;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchaseBillCreate;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    /// <summary>
    /// A payment drawn from the cash drawer needs <see cref="Permissions.CashOut"/>; without it the
    /// bill is refused before anything is written.
    /// </summary>
    protected override async Task<EnterBillOutcome> ExecuteAsync(UserActor actor, EnterBill request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // Refuses only when all of these hold: the drawer flag is set, an amount is present, that
        // amount is above zero, and the actor lacks cash-out permission. A drawer payment of zero
        // or with no amount passes this check.
        if (request.PaidFromCashDrawer && request.AmountPaid is { } drawerPaid && drawerPaid.ScaledUnits > 0
            && !actor.Permissions.Has(Permissions.CashOut))
        {
            return EnterBillOutcome.Refused(EnterBillVerdict.DrawerNotPermitted, drawerPaid.Currency, default, string.Empty);
        }

        // A writer able to audit within its own transaction does so.
        var within = bills as IWritesAuditWithinTransaction;
        // The cast gives null when the writer lacks the interface, and the property pattern is
        // false on null, so atomic is then false.
        var atomic = within is { AuditsWithinTransaction: true };

        // In the atomic case, the request copy differs only in its callback, which turns the
        // writer's outcome into the bill's success events.
        var written = await bills.EnterAsync(
            actor.UserUid,
            atomic
                ? request with { AuditWithin = outcome => SuccessAudits(actor, request, outcome) }
                : request,
            cancellationToken).ConfigureAwait(false);

        // Refusals and replays return as they are, before any audit is written.
        if (!written.Applied || written.Replayed)
        {
            return written;
        }

        // The events follow the completed write here, with the bill's event ahead of any payment
        // event.
        if (!atomic)
        {
            foreach (var evt in SuccessAudits(actor, request, written))
            {
                await audit.WriteAsync(evt, cancellationToken).ConfigureAwait(false);
            }
        }

        return written;
    }

    /// <summary>
    /// Builds the bill's event, plus a payment event when a payment was recorded. The atomic
    /// callback and the post-write path share this builder, so both paths produce identical
    /// entries.
    /// </summary>
    private List<AuditEvent> SuccessAudits(UserActor actor, EnterBill request, EnterBillOutcome outcome)
    {
        var events = new List<AuditEvent>
        {
            new AuditEvent
            {
                // The invariant culture keeps the text independent of locale, and every amount is
                // logged as its integer ScaledUnits.
                Action = AuditAction.BillEntered,
                EntityType = AuditEntityType.Bill,
                EntityUid = outcome.BillUid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant($"{outcome.DocumentNumber} receipts={request.ReceiptUids.Count} total={outcome.Total.ScaledUnits} receipts_value={outcome.ReceiptsValue.ScaledUnits} variance={outcome.Variance.ScaledUnits} supplier_bill={request.SupplierBillNumber} duplicate_of={outcome.DuplicateOfDocumentNumber}"))
            }
        };

        // An empty payment uid marks a bill entered without a payment. A missing paid amount is
        // logged as 0 and given to the overdraft suffix as zero money in the bill's currency.
        if (outcome.PaymentUid != Guid.Empty)
        {
            // A payment recorded with the bill gets its own audit entry beside the bill's.
            events.Add(new AuditEvent
            {
                Action = AuditAction.SupplierPaid,
                EntityType = AuditEntityType.PartyLedgerEntry,
                EntityUid = outcome.PaymentUid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(FormattableString.Invariant($"{outcome.PaymentNumber} supplier={request.SupplierUid:N} amount={request.AmountPaid?.ScaledUnits ?? 0L} bill={outcome.DocumentNumber} drawer={request.PaidFromCashDrawer}{OverdraftAudit.Suffix(outcome.OverdrawnFrom, request.AmountPaid ?? Money.Zero(outcome.Total.Currency), request.AccountUid, request.PaidFromCashDrawer)}"))
            });
        }

        return events;
    }
}
