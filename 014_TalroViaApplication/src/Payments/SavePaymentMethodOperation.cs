using TalroVia.Application.Finance;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Finance;

namespace TalroVia.Application.Payments;

/// <summary>
/// The one gateway for a change to the <i>list</i> of payment methods.
///
/// Creating, renaming, hiding, re-mapping an account and adding an extra are
/// all this same operation with a different <c>method</c>. It carries:
///
/// 1. a <b>guard</b> — the finance account permission, coordinator-only,
///    blocked while the terminal is locked;
/// 2. an <b>account binding</b> — only where an account store is supplied: a
///    money method is bound to the account it names, or to its class default
///    when it names none; a method left without an active account is refused
///    as <see cref="PaymentMethodSaveVerdict.AccountRequired"/> when it can be
///    selected;
/// 3. <b>refusals</b> of what the list cannot honestly keep — a method with no
///    name, a class change on an existing row, an unreadable shortcut, a
///    shortcut that is a counter key or taken by another row, and hiding the
///    last selectable method;
/// 4. <b>apply</b> it — a create or an overwrite through the store.
/// </summary>
public sealed class SavePaymentMethodOperation
    : GuardedOperation<PaymentMethod, PaymentMethodSaveOutcome>
{
    private readonly IPaymentMethodStore methods;
    private readonly IIdGenerator idGenerator;
    private readonly IFinancialAccountStore? accounts;
    private readonly Guid branchUid;

    public SavePaymentMethodOperation(
        IPaymentMethodStore methods,
        IIdGenerator idGenerator,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null,
        IFinancialAccountStore? accounts = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(methods);
        ArgumentNullException.ThrowIfNull(idGenerator);
        this.methods = methods;
        this.idGenerator = idGenerator;
        this.accounts = accounts;
        this.branchUid = branchUid;
    }

    /// <summary>
    /// Changing a method moves where money posts, so it is held behind the finance account
    /// permission rather than a sales one.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.FinanceAccountManage;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Setting;

    protected override Task<PaymentMethodSaveOutcome> ExecuteAsync(
        UserActor actor, PaymentMethod request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var existing = methods.List();

        // Whether the row being written against is one the store holds (under
        // the uid its own carrier still names) — and if not, what uid to write
        // it under (its own, once, when the caller left it empty). Both facts
        // come from the same list the refusal reads, in one place.
        var before = request.Uid == Guid.Empty
            ? null
            : existing.FirstOrDefault(candidate => candidate.Uid == request.Uid);
        // A caller-supplied uid the store does not hold is kept as given, so the row is created
        // under that uid; only an empty uid draws a fresh one, once, before binding and refusals
        // read it.
        var method = before is null && request.Uid == Guid.Empty
            ? request with { Uid = idGenerator.NewId() }
            : request;

        // Without an account store no binding happens at all, and the method is saved with
        // whatever account it carries.
        if (accounts is not null)
        {
            var bound = Bind(method);
            // The account check runs before the refusals, so a method that also lacks a name is
            // reported as AccountRequired first.
            if (bound.Demanded)
            {
                return Task.FromResult(
                    new PaymentMethodSaveOutcome(PaymentMethodSaveVerdict.AccountRequired, method.Uid));
            }

            method = bound.Bound;
        }

        // Refusals read the bound method, so a shortcut or class check sees the account the save
        // would actually write.
        var refused = Refuse(method, before, existing);
        if (refused is not null)
        {
            return Task.FromResult(new PaymentMethodSaveOutcome(refused.Value, method.Uid));
        }

        // Only InvalidOperationException is turned into Unbacked; any other exception from the
        // store escapes the operation.
        try
        {
            methods.Save(method);
        }
        catch (InvalidOperationException)
        {
            // The store refused the write, so the save is reported as
            // unbacked rather than applied.
            return Task.FromResult(
                new PaymentMethodSaveOutcome(PaymentMethodSaveVerdict.Unbacked, method.Uid));
        }

        return Task.FromResult(
            new PaymentMethodSaveOutcome(PaymentMethodSaveVerdict.Applied, method.Uid));
    }

    /// <summary>
    /// Binds a money method to the account that does its job: the account it
    /// names, or the class default when it names none. The account code is
    /// projected from the account, never typed. A method that holds no money
    /// is bound to no account and keeps the code of its class. When no active
    /// account can be found, a selectable method is reported as
    /// <see cref="PaymentMethodSaveVerdict.AccountRequired"/>.
    /// </summary>
    private (PaymentMethod Bound, bool Demanded) Bind(PaymentMethod method)
    {
        if (!method.HoldsMoney)
        {
            // Bound to nothing, so a stale account from a client that copied
            // another method's values is withdrawn rather than kept.
            return (method with
            {
                AccountUid = null,
                // A method without a code takes the code its class carries
                // without an account.
                AccountCode = method.AccountCode != 0
                    ? method.AccountCode
                    : MoneyAccountResolver.CodeOfClassWithoutAccount(method.BehaviourClass),
            }, false);
        }

        // The resolver is built per call because it is scoped to this operation's branch.
        var resolver = new MoneyAccountResolver(accounts!, branchUid);
        var held = method.AccountUid is { } held2
            ? accounts!.Find(held2)
            : resolver.DefaultForClass(method.BehaviourClass);
        // A named but inactive account falls through to the next check; only a missing named
        // account, or a missing or inactive class default, ends here, and an unselectable method
        // then saves unbound.
        if (held is null || (!held.IsActive && method.AccountUid is null))
        {
            // Naming an account the estate no longer has, or a class default
            // that is missing or inactive — a selectable method cannot be
            // saved without an account.
            return (method.IsSelectable ? method : method with { AccountUid = null }, method.IsSelectable);
        }

        // A hidden method may keep an archived named account, since it cannot be tendered into it.
        if (!held.IsActive && method.IsSelectable)
        {
            // The named account is archived: a selectable method would post
            // into an account with nothing behind it, so an account is required.
            return (method, true);
        }

        return (method with { AccountUid = held.Uid, AccountCode = held.Code }, false);
    }

    /// <summary>
    /// The refusals above, named.
    ///
    /// <para><i>Why a class cannot be changed on a row that already exists.</i>
    /// A method's class is the meaning a sale or payment may already have been
    /// written under, so a row's class is fixed when it is created, and a
    /// client that needs a different class makes a different method.</para></summary>
    private static PaymentMethodSaveVerdict? Refuse(
        PaymentMethod writing, PaymentMethod? before, IReadOnlyList<PaymentMethod> existing)
    {
        // A method with nothing to call it by is refused whether or not anything
        // is being overwritten.
        if (writing.NameKey.Length == 0 && writing.CustomName.Trim().Length == 0)
        {
            return PaymentMethodSaveVerdict.NameRequired;
        }

        // Only against a row it actually overwrites — a brand-new one (a uid the
        // store did not hold) has no class yet, so every class is free to begin
        // with.
        if (before is not null && before.BehaviourClass != writing.BehaviourClass)
        {
            return PaymentMethodSaveVerdict.ClassChanged;
        }

        // An empty token is expected to parse as an absent chord, which then claims nothing.
        if (!ShortcutChordToken.TryParse(writing.ShortcutToken, out var chord))
        {
            // Parses or not — never a third thing, so no client ever shows a
            // chord the guard would then refuse, with no word for it.
            return PaymentMethodSaveVerdict.ShortcutUnreadable;
        }

        if (chord.IsPresent && Claimed(chord, writing.Uid, existing))
        {
            return PaymentMethodSaveVerdict.ShortcutTaken;
        }

        // The last method that can still be selected may not be hidden. The
        // writing row counts for what it leaves, whatever it was before.
        var selectableLeft = existing.Count(method => method.Uid != writing.Uid && method.IsSelectable)
            + (writing.IsSelectable ? 1 : 0);
        // Hiding a method when no other selectable row exists gives 0 and is refused, even if the
        // row was already hidden before.
        return selectableLeft == 0 ? PaymentMethodSaveVerdict.LastSelectableMethod : null;
    }

    /// <summary>
    /// Whether a chord cannot be held: it is a counter key, or another method
    /// already answers to it.
    /// </summary>
    private static bool Claimed(
        ShortcutChord chord, Guid writingUid, IReadOnlyList<PaymentMethod> existing)
    {
        // What no method can hold — the counter's own keys, which would never
        // answer.
        if (ShortcutProfile.IsCounterKey(chord))
        {
            return true;
        }

        // The other methods' own chords.
        return existing.Any(method =>
            method.Uid != writingUid && ShortcutChordToken.Parse(method.ShortcutToken) == chord);
    }
}
