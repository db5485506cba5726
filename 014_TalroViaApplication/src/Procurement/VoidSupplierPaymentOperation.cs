/*
 * Voids a supplier payment behind the guarded-operation base. A blank reason is refused before the
 * payment writer is called. Otherwise the writer performs the void, and the success audit goes one
 * of two ways: through a callback on the request when the writer reports that it audits within its
 * transaction, or through the audit writer afterwards.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>Void a supplier payment — money came back. A new accounting fact, never an edit.
/// Permission-gated; not money out *of this branch's drawer* — refundable
/// today — so `Originates` is `None` and a past day's payment can be corrected.</summary>
public sealed class VoidSupplierPaymentOperation(
    ISupplierPaymentWriter payments,
    IAuditWriter audit,
    Currency currency,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<VoidSupplierPayment, SupplierPaymentOutcome>(audit, branchUid, registerUid)
{
    private readonly ISupplierPaymentWriter payments =
        payments ?? throw new ArgumentNullException(nameof(payments));
    private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));

    protected override TalroVia.Application.Security.PermissionKey RequiredPermission =>
        TalroVia.Application.Security.Permissions.PurchaseBillVoid;

    protected override TalroVia.Application.Security.OriginationClass Originates =>
        TalroVia.Application.Security.OriginationClass.None;

    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    protected override async Task<SupplierPaymentOutcome> ExecuteAsync(
        TalroVia.Application.Security.UserActor actor,
        VoidSupplierPayment request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A reason of only spaces trims to length 0, so it is refused without calling the writer
        // and without writing an audit.
        if (request.Reason.Trim().Length == 0)
        {
            return SupplierPaymentOutcome.Refused(SupplierPaymentVerdict.ReasonRequired, currency);
        }

        // Capability-based audit: same in-database story as the post.
        var auditsWithin = payments is IWritesAuditWithinTransaction w && w.AuditsWithinTransaction;
        // For in-transaction writers, the request carries a callback that builds the success audit
        // from the written outcome. Other writers get the request unchanged.
        var written = await payments
            .VoidAsync(actor.UserUid, auditsWithin
                ? request with { AuditWithin = (written) => SuccessAudit(actor, request, written) }
                : request, cancellationToken).ConfigureAwait(false);

        // An outcome that was not applied is returned as it is, with no success audit written
        // here.
        if (!written.Applied)
        {
            return written;
        }

        // The audit is written here only when it was not handed to the writer as a callback.
        if (!auditsWithin)
        {
            await audit.WriteAsync(SuccessAudit(actor, request, written), cancellationToken)
                .ConfigureAwait(false);
        }

        return written;
    }

    /// <summary>
    /// BeforeValue records the payment id in N format (32 hex digits, no hyphens) and the amount's
    /// ScaledUnits. AfterValue records the document number and the trimmed reason, both using
    /// invariant formatting.
    /// </summary>
    private AuditEvent SuccessAudit(
        TalroVia.Application.Security.UserActor actor,
        VoidSupplierPayment request,
        SupplierPaymentOutcome outcome) => new()
    {
        Action = AuditAction.SupplierPaymentVoided,
        EntityType = AuditEntityType.PartyLedgerEntry,
        EntityUid = outcome.PaymentUid,
        ActorUid = actor.UserUid,
        BranchUid = branchUid,
        RegisterUid = registerUid,
        BeforeValue = AuditValue.FromText(FormattableString.Invariant(
            $"payment {request.PaymentUid:N} of {outcome.Amount.ScaledUnits}")),
        AfterValue =
            AuditValue.FromText(FormattableString.Invariant(
                $"voided by {outcome.DocumentNumber}: {request.Reason.Trim()}")),
    };
}
