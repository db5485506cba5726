using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Finance;

/// <summary>Voids one transfer between own accounts.</summary>
/// <remarks>
/// Reversed rather than re-edited, and never refused on the
/// destination's balance: the counter may have been spent since, and the
/// destination then simply goes below zero — which the ledger already permits and
/// the void may not forbid. What a void owes the money that has left
/// is recoverable by its own transfer, not a void that could never have happened.
/// </remarks>
public sealed class VoidTransferOperation : GuardedOperation<VoidTransfer, TransferOutcome>
{
    private readonly IFinancialAccountStore accounts;
    private readonly ITransferStore transfers;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public VoidTransferOperation(IFinancialAccountStore accounts,
        ITransferStore transfers, IIdGenerator ids, IAuditWriter audit,
        Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(transfers);
        ArgumentNullException.ThrowIfNull(ids);
        this.accounts = accounts;
        this.transfers = transfers;
        this.ids = ids;
        this.audit = audit;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    protected override PermissionKey RequiredPermission => Permissions.FinanceTransfer;

    /// <summary>A back-office void, not a till action.</summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    /// <summary>A void is an entry the journal never deletes.</summary>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.AccountTransfer;

    protected override async Task<TransferOutcome> ExecuteAsync(UserActor actor,
        VoidTransfer request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var reason = (request.Reason ?? string.Empty).Trim();
        if (reason.Length == 0)
        {
            return Refused(TransferVerdict.ReasonRequired);
        }

        // The uid names nothing: a guess or a stale screen, not a Manager's mistake.
        var original = transfers.Find(request.TransferUid);
        if (original is null)
        {
            return Refused(TransferVerdict.UnknownTransfer);
        }

        if (original.IsReversal)
        {
            return Refused(TransferVerdict.IsAVoid);
        }

        if (original.IsVoided)
        {
            return Refused(TransferVerdict.AlreadyVoided);
        }

        var from = accounts.Find(original.FromAccountUid);
        // The destination is looked up only once the source is found, so a missing source never
        // costs a second lookup; either one missing gives the same refusal.
        var to = from is null ? null : accounts.Find(original.ToAccountUid);
        if (from is null || to is null)
        {
            return Refused(TransferVerdict.UnknownAccount);
        }

        // Only the source is checked for being active: the void debits it again, while the
        // destination is only credited away and may be archived or go below zero.
        if (!from.IsActive)
        {
            // An account archived since the transfer cannot be debited again. The
            // model's own refusal, and the one case a void is refused.
            return Refused(TransferVerdict.AccountArchived);
        }

        // The exact accounts the original moved between, not a retyping of its
        // sides.
        var journal = TransferPostings.Reversal(LedgerAccountRef.Of(from),
            LedgerAccountRef.Of(to), original.Amount, original.Fee);
        var reversalUid = ids.NewId();
        // One id per journal line, taken in line order, so the store can pair each uid with the
        // line at the same index; two lines without a fee, four with one.
        var lineUids = journal.Lines.Select(_ => ids.NewId()).ToArray();

        // In the same transaction as the reversal and the original's balances.
        var auditsWithin = transfers is IWritesAuditWithinTransaction
            { AuditsWithinTransaction: true };
        var written = transfers.Reverse(new TransferReversalWrite(
            reversalUid, original.Uid, reason, from, to,
            original.Amount, original.Fee, actor.UserUid, journal, lineUids)
        {
            AuditWithin = auditsWithin
                ? result => VoidedAudit(actor, from, to, original, reason, result)
                : null,
        });

        // The store can still refuse after every check above passed, for example when another void
        // lands between the lookup and the write; any other status falls through as applied.
        switch (written.Status)
        {
            case TransferWriteStatus.UnknownTransfer:
                return Refused(TransferVerdict.UnknownTransfer);
            case TransferWriteStatus.AlreadyVoided:
                return Refused(TransferVerdict.AlreadyVoided);
            case TransferWriteStatus.NoNumberingSeries:
                return Refused(TransferVerdict.NoNumberingSeries);
        }

        // Reached only after a successful write, so a refused reversal never leaves an audit entry
        // of a void.
        if (!auditsWithin)
        {
            await audit.WriteAsync(VoidedAudit(actor, from, to, original, reason, written),
                cancellationToken).ConfigureAwait(false);
        }

        return new TransferOutcome(TransferVerdict.Applied, written.Uid,
            written.DocumentNumber);
    }

    private AuditEvent VoidedAudit(UserActor actor, FinancialAccount from,
        FinancialAccount to, TransferRecord original, string reason,
        TransferWriteResult written)
    {
        // The after-balances are derived from the before-balances the store returned rather than
        // read back. Amount 500 and fee 20 on a source at 1000 give 1520; a destination at 300
        // gives minus 200 and marks the entry below zero.
        var fromAfter = written.FromBefore + original.Amount + original.Fee;
        var toAfter = written.ToBefore - original.Amount;
        // The below-zero marker is appended only when the destination ends negative, which the
        // void allows rather than refuses.
        var belowZero = toAfter.IsNegative ? "; destination_below_zero=true" : string.Empty;
        return new AuditEvent
        {
            Action = AuditAction.AccountTransferVoided,
            EntityType = AuditEntityType.AccountTransfer,
            EntityUid = original.Uid,
            ActorUid = actor.UserUid,
            BeforeValue = AuditValue.FromText(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{original.DocumentNumber}: {from.Name}={written.FromBefore.ScaledUnits}; " +
                $"{to.Name}={written.ToBefore.ScaledUnits}")),
            AfterValue = AuditValue.FromText(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{written.DocumentNumber}: {from.Name}={fromAfter.ScaledUnits}; " +
                $"{to.Name}={toAfter.ScaledUnits}; amount={original.Amount.ScaledUnits}; " +
                $"fee={original.Fee.ScaledUnits}{belowZero}")),
            Reason = reason,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            OnlineState = AuditOnlineState.Unknown,
        };
    }

    /// <summary>
    /// Refusals carry an empty uid and document number, so callers should tell them apart by
    /// verdict alone.
    /// </summary>
    private static TransferOutcome Refused(TransferVerdict verdict) =>
        new(verdict, Guid.Empty, string.Empty);
}
