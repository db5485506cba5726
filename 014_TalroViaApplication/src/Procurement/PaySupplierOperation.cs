using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What to record: the supplier, the money, the method, the source account, and whether it left
/// the cash drawer.
/// </summary>
/// <param name="ApprovedBy">
/// The approver named for this payment, recorded on the audit row. When null and the amount is not
/// zero, the amount is handed to the elevation gate.
/// </param>
public sealed record PaySupplier(
    Guid SupplierUid,
    Money Amount,
    string MethodName,
    Guid? AccountUid,
    bool FromCashDrawer,
    string Reference,
    string? Note,
    PaymentAllocationChoice Allocation,
    Guid? ApprovedBy,
    Guid? ClientKey = null,
    // The credit part of the payment, if any.
    Money? Credit = null,
    // Whether the payment may take the source account below zero.
    bool AllowOverdraft = false)
{
    /// <summary>
    /// How to build this payment's audit row inside the writer's transaction, so a refused write
    /// cannot leave a committed audit record.
    /// </summary>
    public System.Func<SupplierPaymentOutcome, AuditEvent>? AuditWithin { get; init; }
}

/// <summary>
/// Void a supplier payment.
/// </summary>
public sealed record VoidSupplierPayment(
    Guid PaymentUid, string? Reason)
{
    /// <summary>
    /// How to build this void's audit row inside the same transaction as the void.
    /// </summary>
    public Func<SupplierPaymentOutcome, AuditEvent>? AuditWithin { get; init; }
}

/// <summary>
/// Make a payment to a supplier: spend the money, pay toward the supplier's balance.
/// </summary>
/// <remarks>
/// Authorise → record the money with its balance effect (<see cref="ISupplierPaymentWriter"/>) →
/// audit. Needs <see cref="Permissions.PurchasePay"/>; a real cash payment from the drawer also
/// needs <see cref="Permissions.CashOut"/>. Blocked while locked; originates nothing. The audit row
/// is written inside the writer's transaction when it can hold one, otherwise after the write.
/// </remarks>
public sealed class PaySupplierOperation : GuardedOperation<PaySupplier, SupplierPaymentOutcome>
{
    // The payment-recording boundary and the audit seam.
    private readonly ISupplierPaymentWriter payments;
    private readonly IAuditWriter audit;
    private readonly Currency currency;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>
    /// Creates the operation over a station's payment boundary, its audit seam, and its scope.
    /// </summary>
    /// <param name="payments">The payment-recording boundary.</param>
    /// <param name="audit">The audit writer, for the success audit.</param>
    /// <param name="currency">The station's commerce operating currency — the zero the refusals carry.</param>
    /// <param name="branchUid">The branch the audit records.</param>
    /// <param name="registerUid">The register the audit records, or null.</param>
    public PaySupplierOperation(
        ISupplierPaymentWriter payments, IAuditWriter audit, Currency currency,
        Guid branchUid, Guid? registerUid)
        : base(audit, branchUid, registerUid, null)
    {
        ArgumentNullException.ThrowIfNull(payments);
        ArgumentNullException.ThrowIfNull(audit);
        this.payments = payments;
        this.audit = audit;
        this.currency = currency;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.PurchasePay;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.PartyLedgerEntry;

    /// <summary>
    /// The amount the elevation gate judges; null when an approver is named or the amount is zero.
    /// </summary>
    protected override long? RequestedScaledUnits(PaySupplier request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return request.ApprovedBy is null && request.Amount.ScaledUnits != 0 ? request.Amount.ScaledUnits : null;
    }

    /// <summary>
    /// Records the payment (or replays one under the key) against the station's boundary.
    /// </summary>
    /// <param name="actor">The signed-in actor, already authorised through the pipeline.</param>
    /// <param name="request">The supplier, the amount, the method, and the source account.</param>
    /// <param name="cancellationToken">Propagated to the write and the audit.</param>
    protected override async Task<SupplierPaymentOutcome> ExecuteAsync(
        UserActor actor, PaySupplier request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // A cash payment goes through the drawer, so a clerk without till authority
        // cannot make one.
        if (request.FromCashDrawer && request.Amount.ScaledUnits > 0
            && !actor.Permissions.Has(Permissions.CashOut))
        {
            return SupplierPaymentOutcome.Refused(
                SupplierPaymentVerdict.DrawerNotPermitted, currency);
        }
        bool auditsWithin = payments is IWritesAuditWithinTransaction w && w.AuditsWithinTransaction;
        // Immutable request update to keep the success audit inside the same DB transaction.
        // Falls back to the post-write path when the writer cannot hold a transaction.
        var inTransaction = auditsWithin
            ? request with { AuditWithin = written => SuccessAudit(actor, request, written) }
            : request;
        var outcome = await payments.PayAsync(actor.UserUid, inTransaction, cancellationToken).ConfigureAwait(false);
        if (!outcome.Applied || outcome.Replayed)
        {
            return outcome;
        }
        if (auditsWithin)
        {
            return outcome;
        }
        await audit.WriteAsync(SuccessAudit(actor, request, outcome), cancellationToken).ConfigureAwait(false);
        return outcome;
    }

    private AuditEvent SuccessAudit(UserActor actor, PaySupplier request, SupplierPaymentOutcome outcome)
        => new()
        {
            Action = AuditAction.SupplierPaid,
            EntityType = AuditEntityType.PartyLedgerEntry,
            EntityUid = outcome.PaymentUid,
            ActorUid = actor.UserUid,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            // The approver this payment carried; ActorUid already records the presenter.
            ApproverUid = request.ApprovedBy,
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"{outcome.DocumentNumber} supplier={request.SupplierUid:N} amount={outcome.Amount.ScaledUnits} allocated={outcome.Allocated.ScaledUnits} advance={outcome.Advance.ScaledUnits} credit={outcome.CreditApplied?.ScaledUnits ?? 0} drawer={request.FromCashDrawer}{OverdraftAudit.Suffix(outcome.OverdrawnFrom, outcome.Amount, request.AccountUid, request.FromCashDrawer)}")),
        };
}
