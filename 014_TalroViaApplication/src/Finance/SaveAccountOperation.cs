/*
 * Validates a create-or-edit request for a Finance account, then persists the account, its linked
 * payment method, any opening-balance journal and one audit event in a single store write. The
 * checks run in a fixed order: name, existence and archive state, branch-wide name uniqueness,
 * kind change, fee and delay ranges, card settlement target, opening balance, and cash-in-hand or
 * last-selectable rules on the method. The first check that fails returns its verdict before
 * anything is written. The audit event is handed to the store only when the store audits within
 * its transaction; otherwise it is written after the store reports success.
 */
using TalroVia.Application.Payments;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using static TalroVia.Core.Auditing.AuditAction;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Finance;

/// <summary>
/// Creating or editing a Finance account. A linked method is never handed in pre-shaped — the
/// reference fields it needs differ by class and by account kind, and the caller asking "is this
/// a card account" to decide what to send is the tautology <see cref="AccountMethods"/> exists
/// to end — so the link is derived here and only the payer's own choices (display name, selectable,
/// opens-drawer, used-at-counter) are taken from the request.
///
/// <para><b>One audit row per save — for the account and its method together.</b> A name change,
/// a kind change, or just its used-at-counter toggle each move the selling surfaces, so the row
/// carries both.</para>
/// </summary>
public sealed class SaveAccountOperation(
    IFinancialAccountStore accounts, IIdGenerator ids, IAuditWriter audit,
    Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null, IPaymentMethodStore? methods = null,
    IClock? clock = null, Func<DateOnly>? businessDay = null)
    : GuardedOperation<SaveAccount, AccountOutcome>(audit, branchUid, registerUid, branchRole)
{
    /// <summary>
    /// Only the account store, id generator and audit writer are mandatory. A missing method store
    /// skips all method handling. A missing clock refuses any non-zero opening balance.
    /// </summary>
    private readonly IFinancialAccountStore accounts = accounts ?? throw new ArgumentNullException(nameof(accounts));
    private readonly IIdGenerator ids = ids ?? throw new ArgumentNullException(nameof(ids));
    private readonly IAuditWriter audit = audit ?? throw new ArgumentNullException(nameof(audit));
    private readonly Guid branchUid = branchUid;
    private readonly Guid? registerUid = registerUid;
    private readonly IPaymentMethodStore? methods = methods;
    private readonly IClock? clock = clock;
    private readonly Func<DateOnly>? businessDay = businessDay;

    protected override PermissionKey RequiredPermission => Permissions.FinanceAccountManage;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Account;

    protected override async Task<AccountOutcome> ExecuteAsync(UserActor actor, SaveAccount request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A null or whitespace-only name trims to empty and is refused.
        var name = (request.Name ?? string.Empty).Trim();
        if (name.Length == 0)
            return new AccountOutcome(AccountVerdict.NameRequired, request.Uid);

        // Guid.Empty marks a create. Any other UID must name a stored account, and that account
        // must still be active.
        var isNew = request.Uid == Guid.Empty;
        var stored = isNew ? null : accounts.Find(request.Uid);
        if (!isNew && stored is null)
            return new AccountOutcome(AccountVerdict.UnknownAccount, Guid.Empty);
        if (stored is not null && !stored.IsActive)
            return new AccountOutcome(AccountVerdict.AccountArchived, stored.Uid);

        var everyAccount = accounts.ListOf(branchUid, true);
        // The request's own UID is excluded, so an edit can keep its name or change only its
        // casing. The comparison ignores case, so "Till" blocks another account named "TILL".
        if (everyAccount.Any(each => each.Uid != request.Uid && string.Equals(each.Name, name, StringComparison.OrdinalIgnoreCase)))
            return new AccountOutcome(AccountVerdict.NameTaken, request.Uid);

        var kind = request.Kind;
        if (stored is not null)
        {
            // Kind changes are only judged for edits; a new account may take any kind.
            if (KindRefusal(stored, kind) is { } kindRefused)
                return new AccountOutcome(kindRefused, stored.Uid);
        }

        // Each setting falls back from the request to the stored value to a default. An edit that
        // omits a field keeps what is stored; a new account given nothing gets fee 0, delay 1 and
        // Summary mode.
        var requestedFee = request.CardFeeHundredths ?? stored?.CardFeeHundredths ?? 0;
        var requestedDelay = request.SettleAfterDays ?? stored?.SettleAfterDays ?? 1;
        var requestedMode = request.SettleMode ?? stored?.SettleMode ?? CardSettleMode.Summary;

        // Both bounds are inclusive, so a fee of 2000 or a delay of 10 passes, while 2001 or 11 is
        // refused. These checks run for every kind, even though the fee is zeroed for non-card
        // accounts further down.
        if (requestedFee is < 0 or > 2000)
            return new AccountOutcome(AccountVerdict.CardFeeInvalid, request.Uid);
        if (requestedDelay is < 0 or > 10)
            return new AccountOutcome(AccountVerdict.SettleDelayInvalid, request.Uid);

        // A card only.
        Guid? clearsInto = null;
        // Only a card account needs a settlement target, taken from the request or the stored
        // value. The target must be an active Bank account in this branch's list. Other kinds
        // leave clearsInto null, which clears any stored link.
        if (kind == AccountKind.Card)
        {
            var target = request.SettlesIntoUid ?? stored?.SettlesIntoUid;
            if (target is null)
                return new AccountOutcome(AccountVerdict.SettlesIntoRequired, request.Uid);

            var bank = everyAccount.FirstOrDefault(each => each.Uid == target);
            if (bank is null || bank.Kind != AccountKind.Bank || !bank.IsActive)
                return new AccountOutcome(AccountVerdict.SettlesIntoNotBank, request.Uid);

            clearsInto = target;
        }

        var openingBalance = request.OpeningBalance.GetValueOrDefault();
        var txnDate = default(DateOnly);
        // A null or zero opening balance skips every opening check and leaves txnDate at its
        // default.
        if (request.OpeningBalance is { IsZero: false })
        {
            // Only cash accounts refuse a negative opening; bank or card accounts may open in
            // debt.
            if (openingBalance.IsNegative && kind == AccountKind.Cash)
                return new AccountOutcome(AccountVerdict.OpeningBalanceNegative, request.Uid);

            // Absent, an opening date means the current business day.
            var resolved = request.OpeningDate ?? businessDay?.Invoke();
            // The clock is demanded even when an explicit date is given.
            if (resolved is not { } day || clock is null)
                return new AccountOutcome(AccountVerdict.OpeningDateRequired, request.Uid);
            txnDate = day;

            // An edit may set an opening balance only while the account has no movement. The
            // store's Write can also report HasMovement, which maps to the same verdict.
            if (!isNew && accounts.HasMovement(stored!))
                return new AccountOutcome(AccountVerdict.OpeningBalanceOnlyWhenAdding, request.Uid);
        }

        // Code and classification follow the kind, so an edit that never supplies them can't
        // reclassify an account.
        var code = MoneyAccountCodes.CodeFor(kind);
        var accountNumber = (request.AccountNumber ?? string.Empty).Trim();
        var bankName = (request.BankName ?? string.Empty).Trim();

        // An edit copies the stored record with "with", so fields not listed, such as status and
        // system key, carry over. A new account gets a fresh UID and Active status.
        var account = stored is not null ? stored with
        {
            Name = name, Kind = kind, Code = code,
            AccountNumber = accountNumber, BankName = bankName,
            SettlesIntoUid = clearsInto,
            // The card fee is normalised to zero for non-cards so a bank account can't carry a
            // stale fee that later resurfaces if it's retyped.
            CardFeeHundredths = kind == AccountKind.Card ? requestedFee : 0,
            SettleAfterDays = requestedDelay, SettleMode = requestedMode,
        } : new FinancialAccount(ids.NewId(), code, name, kind, accountNumber, bankName, AccountStatus.Active)
        {
            SettlesIntoUid = clearsInto,
            CardFeeHundredths = kind == AccountKind.Card ? requestedFee : 0,
            SettleAfterDays = requestedDelay, SettleMode = requestedMode,
        };

        var everyMethod = methods?.List() ?? [];
        var linked = stored is null ? null : AccountMethods.Of(stored, everyMethod);
        PaymentMethod? fresh = null;
        var freshGroupUids = Array.Empty<Guid>();

        if (methods is not null)
        {
            var counterName = (request.CounterName ?? string.Empty).Trim();
            // A method is built when the account is new or has no linked method. A blank counter
            // name falls back to the account name, used-at-counter defaults to true, and the
            // display order comes after the highest existing one.
            if (linked is null)
            {
                fresh = AccountMethodBuilder.New(
                    account, counterName.Length > 0 ? counterName : name, request.UsedAtCounter ?? true,
                    ids.NewId(), NextDisplayOrder(everyMethod), request.OpensDrawer);
                // One new UID per reference field, passed to the write alongside the method.
                freshGroupUids = fresh.ReferenceFields.Select(_ => ids.NewId()).ToArray();
            }
            else
            {
                // An omitted used-at-counter keeps the method's current setting. The account keyed
                // "cash" can never be taken off the counter.
                var desired = request.UsedAtCounter ?? linked.IsEnabled;
                if (stored?.SystemKey == "cash" && !desired)
                    return new AccountOutcome(AccountVerdict.CashInHandLocked, stored.Uid);

                var changed = linked with
                {
                    CustomName = counterName.Length > 0 ? counterName : linked.CustomName,
                    AccountCode = code, IsEnabled = desired,
                    // Only a kind change re-derives the reference fields; a shipped method keeps its own.
                    ReferenceFields = kind == stored!.Kind ? linked.ReferenceFields : AccountMethodBuilder.New(
                        account, linked.CustomName, desired, linked.Uid, linked.DisplayOrder, request.OpensDrawer).ReferenceFields,
                    Behaviour = request.OpensDrawer is { } drawer
                        ? linked.Behaviour with { OpensDrawer = drawer } : linked.Behaviour,
                };
                fresh = changed;
                // The guard runs only when the toggle actually changes. The count replaces the old
                // copy of this method with the changed one, so switching off the only selectable
                // method gives 0 and is refused.
                if (desired != linked.IsEnabled && CountSelectableAfter(everyMethod, changed) == 0)
                    return new AccountOutcome(AccountVerdict.LastSelectableMethod, stored!.Uid);
                freshGroupUids = changed.ReferenceFields.Select(_ => ids.NewId()).ToArray();
            }
        }

        // A non-zero opening balance posts an opening journal for the account; otherwise an empty
        // journal is written.
        var ledgerWrite = request.OpeningBalance is { IsZero: false }
            ? SalesPostings.Opening(LedgerAccountRef.Of(account), openingBalance)
            : new LedgerJournal([]);

        var ledgerPostingUids = ledgerWrite.Lines.Select(_ => ids.NewId()).ToArray();
        // An opening dated on the current business day takes the clock's effective time. Any other
        // date becomes midnight of that date at offset zero.
        var openedAt = request.OpeningBalance is { IsZero: false }
            ? txnDate == businessDay?.Invoke() ? clock!.Effective
                : new DateTimeOffset(txnDate.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero)
            : default;

        // The before text uses the stored account and its old method with no opening amount. The
        // after text includes the opening amount only when it is non-zero.
        var audit = new AuditEvent
        {
            Action = stored is null ? AccountCreated : AccountEdited,
            EntityType = AuditEntityType.Account, EntityUid = account.Uid,
            ActorUid = actor.UserUid, BranchUid = branchUid, RegisterUid = this.registerUid,
            BeforeValue = stored is null ? AuditValue.Absent : AuditValue.FromText(Describe(stored, linked, default)),
            AfterValue = AuditValue.FromText(Describe(account, fresh, request.OpeningBalance is { IsZero: false } ? openingBalance : default)),
        };

        var result = accounts.Write(new AccountWrite(
            account, branchUid, isNew, fresh, freshGroupUids,
            ledgerWrite, ledgerPostingUids, txnDate, openedAt,
            false,
            request.OpeningBalance is { IsZero: false } && !isNew,
            accounts is IWritesAuditWithinTransaction { AuditsWithinTransaction: true } ? audit : null));

        // On HasMovement the audit event is not written here.
        if (result == AccountWriteResult.HasMovement)
            return new AccountOutcome(AccountVerdict.OpeningBalanceOnlyWhenAdding, request.Uid);
        if (accounts is not IWritesAuditWithinTransaction { AuditsWithinTransaction: true })
            await this.audit.WriteAsync(audit, cancellationToken).ConfigureAwait(false);

        return new AccountOutcome(AccountVerdict.Applied, account.Uid);
    }

    /// <summary>Non-null when a requested kind change is refused, against what was stored.</summary>
    private AccountVerdict? KindRefusal(FinancialAccount stored, AccountKind requested)
    {
        // Keeping the same kind is never refused. Otherwise the account keyed "cash" gets its own
        // verdict. A change is locked when the account has any system key, when it changes to or
        // from Cash, or when it has movement, in that order. So Bank to Card with no key and no
        // movement is allowed.
        if (requested == stored.Kind) return null;
        if (stored.SystemKey == "cash") return AccountVerdict.CashInHandLocked;

        var cash = stored.Kind is AccountKind.Cash || requested is AccountKind.Cash;
        return stored.SystemKey.Length > 0 || cash || accounts.HasMovement(stored)
            ? AccountVerdict.KindLocked : null;
    }

    /// <summary>
    /// For example, existing orders 1, 4 and 2 give 5; with no methods the result is 1.
    /// </summary>
    private static int NextDisplayOrder(IReadOnlyList<PaymentMethod> everyMethod)
        => everyMethod.Count == 0 ? 1 : everyMethod.Max(each => each.DisplayOrder) + 1;

    /// <summary>
    /// The method being written counts once, in its new state, in place of its stored copy.
    /// </summary>
    private static int CountSelectableAfter(IReadOnlyList<PaymentMethod> everyMethod, PaymentMethod writing)
        => everyMethod.Count(each => each.Uid != writing.Uid && each.IsSelectable) + (writing.IsSelectable ? 1 : 0);

    /// <summary>One half of the audit pair. It has to carry the whole arrangement — the
    /// method's name, which payers it reaches, whether it opens the drawer — because without
    /// it a later row says what happened and not what it produced.</summary>
    private static string Describe(FinancialAccount account, PaymentMethod? method, Money opening)
        => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{account.Name} kind={account.Kind} code={account.Code} status={account.Status} " +
            $"settlesInto={account.SettlesIntoUid} cardFee={account.CardFeeHundredths} " +
            $"settleAfter={account.SettleAfterDays} settleMode={account.SettleMode} " +
            $"counterName={method?.CustomName} atCounter={method?.IsSelectable} " +
            $"opensDrawer={method?.Behaviour.OpensDrawer} opening={opening.ScaledUnits}");
}
