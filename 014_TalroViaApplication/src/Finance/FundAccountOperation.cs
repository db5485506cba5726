using TalroVia.Application.Finance;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Finance;

/// <summary>
/// Puts money into, or takes it out of, one of the branch's own accounts and records it on the
/// account's balance, together with its ledger journal and an audit event.
///
/// <para>
/// <b>The guards, in the order they run, because the order decides the message shown:</b>
/// </para>
///
/// <list type="number">
/// <item><description>
/// <b>The idempotency key</b> — a request without one is refused.
/// </description></item>
/// <item><description>
/// <b>The amount — positive, and within range.</b>
/// </description></item>
/// <item><description>The note, within its length.</description></item>
/// <item><description>
/// <b>The day is not in the future.</b>
/// </description></item>
/// <item><description>
/// <b>The account exists.</b>
/// </description></item>
/// <item><description>
/// <b>The account is still active</b> (the store re-checks: the account can be archived between
/// the two reads).
/// </description></item>
/// <item><description>
/// <b>Below zero</b> — decided by the store inside its write; a refusal is reported with
/// <see cref="AccountFundingVerdict.InsufficientBalance"/> and nothing is recorded.
/// </description></item>
/// <item><description>
/// <b>The write</b> — atomic, and a request already settled under the same key returns the
/// balance untouched.
/// </description></item>
/// </list>
///
/// <para>
/// The operation is gated by <see cref="Permissions.FinanceAccountManage"/> and declared
/// <see cref="OriginationClass.CoordinatorOnly"/>; refusals name
/// <see cref="AuditEntityType.Account"/> as what was asked about.
/// </para>
/// </summary>
public sealed class FundAccountOperation : GuardedOperation<FundAccount, AccountFundingOutcome>
{
    private readonly IFinancialAccountStore accounts;
    private readonly IAccountFundingStore funding;
    private readonly IIdGenerator ids;
    private readonly IAuditWriter audit;
    private readonly IClock clock;
    private readonly Func<DateOnly> businessDay;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    /// <summary>
    /// businessDay supplies what counts as today for the future-day check and for choosing the
    /// recorded moment.
    /// </summary>
    public FundAccountOperation(
        IFinancialAccountStore accounts,
        IAccountFundingStore funding,
        IIdGenerator ids,
        IAuditWriter audit,
        IClock clock,
        Func<DateOnly> businessDay,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(accounts);
        ArgumentNullException.ThrowIfNull(funding);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(businessDay);

        this.accounts = accounts;
        this.funding = funding;
        this.ids = ids;
        this.audit = audit;
        this.clock = clock;
        this.businessDay = businessDay;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
    }

    /// <summary>The money permission.</summary>
    protected override PermissionKey RequiredPermission => Permissions.FinanceAccountManage;

    /// <inheritdoc/>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>The operation is refused while the store is locked.</summary>
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc/>
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Account;

    /// <summary>
    /// Every guard returns before the store is called, so a refused request writes nothing.
    /// </summary>
    protected override async Task<AccountFundingOutcome> ExecuteAsync(
        UserActor actor,
        FundAccount request,
        CancellationToken cancellationToken)
    {
        // The actor's uid becomes the funding's creator and the audit's actor, so it cannot be
        // null.
        ArgumentNullException.ThrowIfNull(actor);

        // Refusals made before the account is read carry a zero balance in the request's own
        // currency, so every outcome has a currency even when no account was found.
        var zero = Money.Zero(request.Amount.Currency);
        if (request.RequestKey == Guid.Empty)
        {
            return Refused(AccountFundingVerdict.KeyRequired, zero);
        }

        if (request.Amount.ScaledUnits <= 0)
        {
            return Refused(AccountFundingVerdict.AmountRequired, zero);
        }

        // The upper bound is in scaled units of the request's currency and is checked before
        // anything is read or built.
        if (request.Amount.ScaledUnits > 10_000_000_000_000L)
        {
            return Refused(AccountFundingVerdict.AmountTooLarge, zero);
        }

        // A null note counts as empty. The length is measured after trimming, so surrounding
        // whitespace never counts towards the 500-character limit.
        var note = (request.Note ?? string.Empty).Trim();
        if (note.Length > AccountFundingRules.MaxNoteLength)
        {
            return Refused(AccountFundingVerdict.NoteTooLong, zero);
        }

        var today = businessDay();
        // A request without a day belongs to the current business day. Only later days are
        // refused, so back-dated movements pass.
        var day = request.Day ?? today;
        if (day > today)
        {
            return Refused(AccountFundingVerdict.DayInFuture, zero);
        }

        var account = accounts.Find(request.AccountUid);
        if (account is null)
        {
            return Refused(AccountFundingVerdict.UnknownAccount, zero);
        }

        // This is the first of two activity checks. The store repeats it inside the write and
        // answers AccountArchived if the account was archived in between.
        if (!account.IsActive)
        {
            return Refused(AccountFundingVerdict.AccountArchived, zero);
        }

        // the journal is built from the account and the direction of the movement
        var journal = request.Direction == AccountFundingDirection.In
            ? AccountFundingPostings.PutIn(LedgerAccountRef.Of(account), request.Amount, note)
            : AccountFundingPostings.TakeOut(LedgerAccountRef.Of(account), request.Amount, note);

        // One ledger uid per journal line, in line order. This keeps LedgerUids matched one-to-one
        // with the postings in Journal.
        var ledger = journal.Lines.Select(_ => ids.NewId()).ToArray();

        // for today it is the clock's own moment; for an earlier day it is that day's midnight UTC
        var at = day == today ? clock.Effective : new DateTimeOffset(day.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

        // When the store says it binds audit events into its own transaction, the audit is built
        // inside that write through AuditWithin, so the movement and its audit commit or fail
        // together. Otherwise the operation writes the audit itself, after the store returns.
        if (funding is IWritesAuditWithinTransaction { AuditsWithinTransaction: true })
        {
            // The request key doubles as the funding's uid, so a replay under the same key returns
            // that same uid.
            var fundingUid = request.RequestKey;
            var wrote = funding.Post(new AccountFundingWrite(
                fundingUid,
                account,
                request.Direction,
                request.Amount,
                note,
                actor.UserUid,
                day,
                at,
                journal,
                ledger)
            {
                // the store writes the audit event inside its own transaction
                AuditWithin = result => MadeAudit(actor, account, request, note, day, result),
            });
            // The two paths must map statuses the same way. Replayed reports Replayed true with the
            // same before and after, because that balance has already moved. A fresh Applied
            // reports Replayed false with the derived after.
            return wrote.Status switch
            {
                AccountFundingWriteStatus.InsufficientBalance
                    => new AccountFundingOutcome(AccountFundingVerdict.InsufficientBalance, Guid.Empty, wrote.Balance, wrote.Balance, Replayed: false),

                AccountFundingWriteStatus.AccountArchived
                    => Refused(AccountFundingVerdict.AccountArchived, wrote.Balance),

                // a repeat of a request that already moved this account's balance
                AccountFundingWriteStatus.Replayed
                    => new AccountFundingOutcome(AccountFundingVerdict.Applied, fundingUid, wrote.Balance, wrote.Balance, Replayed: true),

                _ => new AccountFundingOutcome(AccountFundingVerdict.Applied, fundingUid, wrote.Balance, AfterOf(wrote.Balance, request), Replayed: false),
            };
        }

        var written = funding.Post(new AccountFundingWrite(
            request.RequestKey,
            account,
            request.Direction,
            request.Amount,
            note,
            actor.UserUid,
            day,
            at,
            journal,
            ledger));

        switch (written.Status)
        {
            case AccountFundingWriteStatus.InsufficientBalance:
                {
                    return new AccountFundingOutcome(
                        AccountFundingVerdict.InsufficientBalance, Guid.Empty,
                        written.Balance, written.Balance, Replayed: false);
                }

            case AccountFundingWriteStatus.AccountArchived:
                {
                    return Refused(AccountFundingVerdict.AccountArchived, written.Balance);
                }

            case AccountFundingWriteStatus.Replayed:
                {
                    return new AccountFundingOutcome(
                        AccountFundingVerdict.Applied, request.RequestKey, written.Balance, written.Balance, Replayed: true);
                }

            default:
                {
                    // Only a freshly applied funding is audited here. Refusals, archived accounts
                    // and replays return before this point and write no audit event on this path.
                    await audit.WriteAsync(MadeAudit(actor, account, request, note, day, written), cancellationToken).ConfigureAwait(false);

                    // The after balance is derived rather than read back. For example, a store
                    // balance of 100 with 30 put in gives 130, and 30 taken out gives 70.
                    var after = AfterOf(written.Balance, request);
                    return new AccountFundingOutcome(
                        AccountFundingVerdict.Applied, request.RequestKey, written.Balance, after, Replayed: false);
                }
        }
    }

    /// <summary>
    /// The balance a recorded funding leaves the account with, derived from the balance the store
    /// returned rather than read back.
    /// </summary>
    private static Money AfterOf(Money before, FundAccount request) =>
        request.Direction == AccountFundingDirection.In ? before + request.Amount : before - request.Amount;

    /// <summary>
    /// The same builder serves both the in-transaction path and the after-write path, so both
    /// audits carry identical text.
    /// </summary>
    private AuditEvent MadeAudit(UserActor actor, FinancialAccount account, FundAccount request, string note, DateOnly day, AccountFundingWriteResult result)
    {
        // The store's returned balance is taken as the balance before the movement. For example,
        // before 200 with 50 taken out is logged as 150.
        var after = AfterOf(result.Balance, request);

        return new AuditEvent
        {
            Action = request.Direction == AccountFundingDirection.In
                ? AuditAction.AccountMoneyPutIn
                : AuditAction.AccountMoneyTakenOut,
            EntityType = AuditEntityType.Account,
            EntityUid = account.Uid,
            ActorUid = actor.UserUid,
            BeforeValue = AuditValue.FromText(FormattableString.Invariant(
                $"{account.Name}={result.Balance.ScaledUnits}")),
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"{account.Name}={after.ScaledUnits}; amount={request.Amount.ScaledUnits}; day={day:yyyy-MM-dd}; key={request.RequestKey:N}")),
            Reason = note,
            BranchUid = branchUid,
            RegisterUid = registerUid,
            OnlineState = AuditOnlineState.Unknown,
        };
    }

    /// <summary>
    /// A refusal never names a funding uid and shows one balance as both before and after, because
    /// nothing moved.
    /// </summary>
    private static AccountFundingOutcome Refused(AccountFundingVerdict verdict, Money available) =>
        new(verdict, Guid.Empty, available, available, Replayed: false);
}
