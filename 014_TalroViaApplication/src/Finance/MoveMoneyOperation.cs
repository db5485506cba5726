/*
 * Checks a transfer between two of the branch's accounts, builds its journal postings and hands
 * one write to the transfer store. It then turns the store's status into a TransferOutcome. Input
 * errors are refused before any store read, then account existence and archive state are checked.
 * The audit row is built by MadeAudit either way: inside the store's transaction when the store
 * offers that, or written afterwards here only when the transfer was applied fresh.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;

namespace TalroVia.Application.Finance;

/// <summary>
/// Moves money between two of this branch's accounts: one transfer, one audit row, under one request key.
/// <b>Coordinator only</b>: relocating value between accounts is its own act, audited separately from
/// "a sale was made".
/// </summary>
public sealed class MoveMoneyOperation : GuardedOperation<MoveMoney, TransferOutcome>
{
    private readonly IFinancialAccountStore accounts;
    private readonly ITransferStore transfers;
    private readonly IIdGenerator ids;
    /// <summary>
    /// Kept here as well as passed to the base, because MadeAudit and the after-post audit write
    /// use them directly.
    /// </summary>
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public MoveMoneyOperation(
        IFinancialAccountStore accounts,
        ITransferStore transfers,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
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
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.AccountTransfer;

    protected override async Task<TransferOutcome> ExecuteAsync(
        UserActor actor,
        MoveMoney request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // The cheap refusals first — they need no store read, and the operator's mistake must not read
        // as an infrastructure fault.
        if (request.RequestKey == Guid.Empty)
        {
            return Refused(TransferVerdict.KeyRequired);
        }

        if (request.FromAccountUid == request.ToAccountUid)
        {
            return Refused(TransferVerdict.SameAccount);
        }

        // A value of zero or below is refused, so only a strictly positive amount goes on.
        if (request.Amount.ScaledUnits <= 0)
        {
            return Refused(TransferVerdict.AmountRequired);
        }

        if (request.Fee.IsNegative)
        {
            return Refused(TransferVerdict.FeeBelowZero);
        }

        // Fee is already known not to be negative, so it must lie in [0, Amount): for an amount of
        // 100, a fee of 99 passes and a fee of 100 is refused.
        if (request.Fee >= request.Amount)
        {
            return Refused(TransferVerdict.FeeTooLarge);
        }

        var from = accounts.Find(request.FromAccountUid);
        // The second lookup is skipped when the first fails. Both cases give the same verdict, so
        // the caller is not told which account was missing.
        var to = from is null ? null : accounts.Find(request.ToAccountUid);
        if (from is null || to is null)
        {
            return Refused(TransferVerdict.UnknownAccount);
        }

        // An archived account neither gives nor takes.
        if (!from.IsActive || !to.IsActive)
        {
            return Refused(TransferVerdict.AccountArchived);
        }

        var journal = TransferPostings.Move(LedgerAccountRef.Of(from), LedgerAccountRef.Of(to), request.Amount, request.Fee);
        var docUid = ids.NewId();

        // One allocated id per posting line.
        var lineUids = journal.Lines.Select(_ => ids.NewId()).ToArray();

        // True only when the store implements the interface and also reports that it audits within
        // its transaction; otherwise the callback stays null and the row is written after Post
        // returns.
        var auditsWithinTx = transfers is IWritesAuditWithinTransaction within && within.AuditsWithinTransaction;

        var result = transfers.Post(new TransferWrite(
            docUid,
            request.RequestKey,
            from,
            to,
            request.Amount,
            request.Fee,
            (request.Note ?? string.Empty).Trim(),
            actor.UserUid,
            journal,
            lineUids)
        {
            // The row is written from inside the store's own transaction, with the before balances
            // read there.
            AuditWithin = auditsWithinTx ? result => MadeAudit(actor, from, to, request, result) : null,

            AllowOverdraft = request.AllowOverdraft,
            FollowsBelowZeroPolicy = true,
        });

        // Any status not handled here falls through to the applied path below.
        switch (result.Status)
        {
            case TransferWriteStatus.InsufficientBalance:
                // The source balance the store read is passed back, so the operator sees what was
                // available.
                return Refused(TransferVerdict.InsufficientBalance) with { Available = result.FromBefore };

            case TransferWriteStatus.NoNumberingSeries:
                return Refused(TransferVerdict.NoNumberingSeries);

            // A replayed request key returns before the after-post audit write, so a retry adds no
            // second row from here.
            case TransferWriteStatus.Replayed:
                return new TransferOutcome(TransferVerdict.Applied, result.Uid, result.DocumentNumber, Replayed: true);
        }

        if (!auditsWithinTx)
        {
            await audit.WriteAsync(MadeAudit(actor, from, to, request, result), cancellationToken).ConfigureAwait(false);
        }

        return new TransferOutcome(TransferVerdict.Applied, result.Uid, result.DocumentNumber, Replayed: false)
        {
            // Named on the outcome too: a renderer reading only the returned object must not have to
            // fetch the audit row to say what happened.
            OverdrawnFrom = result.OverdrawnFrom,
        };
    }

    private TalroVia.Core.Auditing.AuditEvent MadeAudit(
        UserActor actor, TalroVia.Domain.Finance.FinancialAccount from, TalroVia.Domain.Finance.FinancialAccount to,
        MoveMoney request, TransferWriteResult written)
    {
        // The fee leaves the source but does not reach the destination: a source of 1000 with
        // amount 300 and fee 20 ends at 680, and a destination of 0 ends at 300.
        var fromAfter = written.FromBefore - request.Amount - request.Fee;
        var toAfter = written.ToBefore + request.Amount;

        return new TalroVia.Core.Auditing.AuditEvent
        {
            Action = AuditAction.AccountTransferMade,
            EntityType = AuditEntityType.AccountTransfer,
            EntityUid = written.Uid,
            ActorUid = actor.UserUid,
            BeforeValue = AuditValue.FromText(FormattableString.Invariant(
                $"{from.Name}={written.FromBefore.ScaledUnits}; {to.Name}={written.ToBefore.ScaledUnits}")),
            AfterValue = AuditValue.FromText(
                FormattableString.Invariant($"{written.DocumentNumber}: {from.Name}={fromAfter.ScaledUnits}; {to.Name}={toAfter.ScaledUnits}; amount={request.Amount.ScaledUnits}; fee={request.Fee.ScaledUnits}")
                + BelowZeroAudit.Suffix(written.OverdrawnFrom, request.Amount + request.Fee, from.Uid.ToString("N"))),
            BranchUid = branchUid,
            RegisterUid = registerUid,
            OnlineState = AuditOnlineState.Unknown,
        };
    }

    /// <summary>
    /// A refusal carries no document: an empty uid, an empty number and Replayed false.
    /// </summary>
    private static TransferOutcome Refused(TransferVerdict verdict) => new(verdict, Guid.Empty, string.Empty, Replayed: false);
}
