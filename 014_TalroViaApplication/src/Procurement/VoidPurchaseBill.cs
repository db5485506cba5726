using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>What voiding a keyed purchase bill needs — which one, and why.</summary>
/// <param name="Reason">
/// Required, trimmed, non-blank — a blank reason is refused. It also names the bill on the audit line of a goods
/// receipt the void took with it.
/// </param>
public sealed record VoidPurchaseBill(Guid BillUid, string Reason)
{
    /// <summary>
    /// The audit events the success path writes <i>inside</i> the void's own transaction, for a writer that declares
    /// it writes audit within its transaction.
    /// </summary>
    /// <remarks>
    /// The operation sets this only when the writer <i>declares</i> it adopts the policy, and attaches nothing
    /// otherwise, so every writer that does not adopt it behaves exactly as before. A writer that adopts it takes
    /// the lines inside the same transaction that moved the books.
    /// </remarks>
    public Func<BillVoidOutcome, IReadOnlyList<AuditEvent>>? AuditWithin { get; init; }
}

/// <summary>
/// Takes a keyed purchase bill back out.
/// </summary>
public sealed class VoidPurchaseBillOperation(
    IPurchaseBillVoidWriter voids,
    IAuditWriter audit,
    Currency currency,
    Guid branchUid,
    Guid? registerUid)
    : GuardedOperation<VoidPurchaseBill, BillVoidOutcome>(audit, branchUid, registerUid)
{
    readonly IPurchaseBillVoidWriter voids = voids ?? throw new ArgumentNullException(nameof(voids));
    readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));
    readonly Currency currency = currency;
    readonly Guid branchUid = branchUid;
    readonly Guid? registerUid = registerUid;

    protected override PermissionKey RequiredPermission => Permissions.PurchaseBillVoid;

    protected override OriginationClass Originates => OriginationClass.None;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Bill;

    protected override async Task<BillVoidOutcome> ExecuteAsync(
        UserActor actor, VoidPurchaseBill request, CancellationToken cancellationToken)
    {
        // The guard is the only caller, but a null request or actor would otherwise surface deep
        // inside the writer.
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A blank reason is refused before anything is written.
        if (request.Reason.Trim().Length == 0)
            return BillVoidOutcome.Refused(BillVoidVerdict.ReasonRequired, currency);

        // The writer must both implement the interface and report true; implementing it alone
        // leaves auditing to this method.
        var lifted = voids is IWritesAuditWithinTransaction liftsAudit && liftsAudit.AuditsWithinTransaction;
        // When lifted, the writer gets a callback to build the lines from its own outcome inside
        // its transaction; otherwise the request goes unchanged.
        var written = await voids.VoidAsync(actor.UserUid, lifted
            ? request with { AuditWithin = written => SuccessAudits(actor, request, written) }
            : request, cancellationToken).ConfigureAwait(false);

        // A refused or failed void writes no success lines; the outcome is handed back as it came.
        if (!written.Applied) return written;

        // The bill's void line, plus a goods-receipt line when the void took a receipt with it.
        //
        // When the writer lifted these lines into its own transaction they must *not* be written again here.
        if (lifted) return written;
        // Here the lines follow the committed void, so a failure while writing them leaves the
        // void in place with its audit incomplete.
        foreach (var audit in SuccessAudits(actor, request, written))
            await this.audit.WriteAsync(audit, cancellationToken).ConfigureAwait(false);
        return written;
    }

    List<AuditEvent> SuccessAudits(UserActor actor, VoidPurchaseBill request, BillVoidOutcome outcome)
    {
        // The bill line stores the reversed amount as its before value and the trimmed reason as
        // its after value.
        List<AuditEvent> audits =
        [
            new()
            {
                Action = AuditAction.BillVoided,
                EntityType = AuditEntityType.Bill,
                EntityUid = request.BillUid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                BeforeValue = AuditValue.FromMoney(outcome.Reversed),
                AfterValue = AuditValue.FromText(FormattableString.Invariant($"voided: {request.Reason.Trim()}")),
            },
        ];

        // The goods receipt is gone with the bill, so whoever reads this log later is told once, here, rather than
        // finding an unexplained absence.
        if (outcome.VoidedReceiptUid != Guid.Empty)
        {
            // An empty receipt uid means no receipt went with the bill, so only the bill line is
            // written.
            audits.Add(new AuditEvent
            {
                Action = AuditAction.GoodsReceiptVoided,
                EntityType = AuditEntityType.GoodsReceipt,
                EntityUid = outcome.VoidedReceiptUid,
                ActorUid = actor.UserUid,
                BranchUid = branchUid,
                RegisterUid = registerUid,
                AfterValue = AuditValue.FromText(
                    FormattableString.Invariant($"voided with bill {request.BillUid:N}: {request.Reason.Trim()}")),
            });
        }

        // The bill line always comes first, so lifted and unlifted paths write the lines in the
        // same order.
        return audits;
    }
}
