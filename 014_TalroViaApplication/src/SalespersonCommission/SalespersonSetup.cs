using System.Globalization;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.SalespersonCommission;

/// <summary>The name a report or ticket shows for a person.</summary>
/// <remarks>
/// Display name when set, else full name, else the username. One spelling for every surface, so the
/// report's salesperson names and the receipt's MUST line are the same words.
/// </remarks>
[EditionFeature(Feature.Payments)]
public static class SalespersonNames
{
    /// <summary>The display form of <paramref name="person"/>'s name.</summary>
    public static string Of(User person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // A display name made only of whitespace counts as unset, so it falls through to the full
        // name. The same rule applies to the full name before the username is used.
        if (person.DisplayName.Trim().Length > 0)
        {
            return person.DisplayName.Trim();
        }

        return person.FullName.Trim().Length > 0 ? person.FullName.Trim() : person.Username.Display;
    }
}

/// <summary>
/// Resolves one person's commission terms at the moment a sale settles.
/// </summary>
/// <remarks>
/// Its own rule, the same shape as <c>DiscountLimit.For</c>: a per-person figure overrides the
/// shop default, and a rate outside 0..10 000 bp is clamped into that range. The result is the per-sale
/// <see cref="SalespersonCredit"/> the documents engine reads — the person credited, the terms they
/// earn under, and whether the deductions posted on the sale come off them.
/// </remarks>
[EditionFeature(Feature.Payments)]
public static class CommissionTerms
{
    /// <summary>The rate (bp) that governs <paramref name="person"/>: their own where set, else
    /// <paramref name="shopDefaultBp"/>, clamped into 0..10 000.</summary>
    public static int RateFor(User person, long shopDefaultBp)
    {
        ArgumentNullException.ThrowIfNull(person);
        // The clamp runs on long before the cast to int, so the cast cannot overflow. Example: a
        // shop default of 12 000 bp becomes 10 000, and -5 becomes 0.
        return (int)Math.Clamp(person.CommissionRateBp ?? shopDefaultBp, 0L, 10000L);
    }

    /// <summary>
    /// Resolve who is credited on a sale and under what terms:
    /// the per-person override wins, else the shop
    /// default — a rate (bp) or a flat amount (e4), governed by the shop's deduct posture and
    /// by the setting being ON. The default rate deducts (<c>DEFAULT-DEDUCT</c>).
    /// </summary>
    /// <returns>The credit, or nil when the setting is OFF, the id is empty, or the id names no user marked as a salesperson.</returns>
    public static SalespersonCredit? Resolve(Guid salespersonUid, bool switchOn, long shopDefaultBp,
        Func<Guid, User?> find)
    {
        // The bp-only overload builds shop terms that are rate-based (DefaultIsAmount false), with
        // a zero default amount and both deduct postures ON. A person's own flat amount still
        // applies through the amount branch.
        return Resolve(salespersonUid, switchOn, new CommissionShopTerms(shopDefaultBp, 0, false, true, true),
            find);
    }

    /// <inheritdoc cref="Resolve(Guid,bool,long,Func{Guid,TalroVia.Domain.Security.User?})"/>
    public static SalespersonCredit? Resolve(Guid salespersonUid, bool switchOn, CommissionShopTerms shop,
        Func<Guid, User?> find)
    {
        ArgumentNullException.ThrowIfNull(shop);
        ArgumentNullException.ThrowIfNull(find);
        // The switch being OFF or an empty id credits no one, and the person is never looked up.
        if (salespersonUid == Guid.Empty || !switchOn)
        {
            return null;
        }

        var person = find(salespersonUid);
        if (person is null || !person.IsSalesperson)
        {
            return null;
        }

        // A person's own rate wins over their own flat amount. Otherwise a flat amount, either the
        // person's or the shop's default when it is amount-based, takes this branch.
        if (person.CommissionRateBp is null && (person.CommissionFlatE4 is not null || shop.DefaultIsAmount))
        {
            // A per-person flat amount is used only when the person has no rate override. The shop
            // default amount applies only when the person has neither override. Example: person
            // rate null, flat null, DefaultIsAmount true, DefaultFlatE4 25000 gives a flat credit
            // of 25000 e4.
            var amountDue = person.CommissionFlatE4 ?? shop.DefaultFlatE4;
            // A negative stored or default amount is raised to zero. The rate slot is 0 and the
            // amount flag true, so the shop's amount deduct posture governs.
            return new(person.Uid, 0, Math.Max(0L, amountDue), true, shop.DeductAmount);
        }

        // Rate path: the person's rate, else the shop rate, clamped into 0..10 000. The amount
        // slot is zero and the shop's rate deduct posture governs.
        return new(person.Uid, RateFor(person, shop.DefaultRateBp), 0, false, shop.DeductRate);
    }
}

/// <summary>The shop's commission posture.</summary>
/// <param name="DefaultRateBp">The default rate (bp) that applies when neither the sale nor the person sets one.</param>
/// <param name="DefaultFlatE4">The default flat amount (e4) — the rate's counterpart.</param>
/// <param name="DefaultIsAmount">Which figure the default uses — false: the rate, true: the amount.</param>
/// <param name="DeductRate">The default rate's deduct posture (ON deducts from gross — <c>DEFAULT-DEDUCT</c>).</param>
/// <param name="DeductAmount">The default amount's deduct posture.</param>
[EditionFeature(Feature.Payments)]
public sealed record CommissionShopTerms(
    long DefaultRateBp,
    long DefaultFlatE4,
    bool DefaultIsAmount,
    bool DeductRate,
    bool DeductAmount);

/// <summary>The result of a salesperson setting change.</summary>
[EditionFeature(Feature.Payments)]
public readonly record struct SalespersonOutcome(SalespersonVerdict Verdict, Guid? UserUid)
{
    /// <summary>True when the change was made.</summary>
    public bool Applied => Verdict is SalespersonVerdict.Accepted or SalespersonVerdict.NoChange;

    /// <summary>Map a guard pipeline's verdict onto the settlement verdict.</summary>
    public static SalespersonOutcome Settle(GuardedOutcome<SalespersonOutcome> outcome, Guid? userUid)
    {
        // Any guard verdict not listed here, including permission failures, maps to
        // PermissionDenied.
        return outcome.Verdict switch
        {
            GuardVerdict.Executed => outcome.Result,
            GuardVerdict.NotCoordinator => new(SalespersonVerdict.NotCoordinator, userUid),
            GuardVerdict.LicenceLocked => new(SalespersonVerdict.LicenceLocked, userUid),
            _ => new(SalespersonVerdict.PermissionDenied, userUid)
        };
    }
}

/// <summary>Flip a person's salesperson mark.</summary>
/// <param name="UserUid">The person's uid.</param>
/// <param name="IsSalesperson">The new mark.</param>
[EditionFeature(Feature.Payments)]
public sealed record SalespersonMarkChange(Guid UserUid, bool IsSalesperson);

/// <summary>Set a person's own commission terms.</summary>
/// <param name="UserUid">The person's uid.</param>
/// <param name="RateBp">The rate (bp), 0..10 000, or nil to clear the override.</param>
/// <param name="FlatE4">The flat amount (e4), 0 or more, or nil to clear — the rate's counterpart.</param>
/// <param name="DecimalPlaces">The shop's amount precision (0..4).</param>
[EditionFeature(Feature.Payments)]
public sealed record CommissionRateChange(
    Guid UserUid,
    int? RateBp,
    long? FlatE4 = null,
    int DecimalPlaces = 2);

/// <summary>
/// The shared shape of the salesperson mutations: the authority floor, the open-only gate, the
/// person's audited edit.
/// </summary>
/// <typeparam name="TRequest">The mutation's parameters.</typeparam>
[EditionFeature(Feature.Payments)]
public abstract class SalespersonOperation<TRequest> : GuardedOperation<TRequest, SalespersonOutcome>
{
    protected SalespersonOperation(IUserStore users, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid, BranchRoleSource? branchRole)
        : base(audit, branchUid, registerUid, branchRole)
    {
        // The base constructor runs first, so a null users argument is rejected only after the
        // base has accepted its own arguments.
        ArgumentNullException.ThrowIfNull(users);
        Users = users;
    }

    /// <summary>The user store the people live in.</summary>
    protected IUserStore Users { get; }

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.User;

    /// <summary>Record one person's edit shape — before/after.</summary>
    protected Task AuditPersonAsync(UserActor actor, Guid userUid, string before, string after,
        CancellationToken cancellationToken) =>
        AuditAsync(actor, AuditAction.UserEdited, AuditEntityType.User, userUid,
            AuditValue.FromText(before), AuditValue.FromText(after), cancellationToken);
}

/// <summary>
/// Flip a person's salesperson mark. The mark makes the person
/// eligible to be credited — the switch alone credits no one who is not so marked.
/// </summary>
[EditionFeature(Feature.Payments)]
public sealed class SetSalespersonMarkOperation : SalespersonOperation<SalespersonMarkChange>
{
    /// <summary>Compose the operation.</summary>
    public SetSalespersonMarkOperation(IUserStore users, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(users, audit, branchUid, registerUid, branchRole)
    {
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.UserManage;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override async Task<SalespersonOutcome> ExecuteAsync(UserActor actor, SalespersonMarkChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var person = Users.Find(request.UserUid);
        if (person is null)
        {
            return new(SalespersonVerdict.UnknownPerson, request.UserUid);
        }

        // Archived people cannot be edited even when the mark already matches. This check comes
        // before the NoChange check.
        if (person.Status == UserStatus.Archived)
        {
            return new(SalespersonVerdict.Archived, request.UserUid);
        }

        // A request that matches the current mark reports NoChange, which still counts as Applied,
        // but no update or audit entry is written.
        if (person.IsSalesperson == request.IsSalesperson)
        {
            return new(SalespersonVerdict.NoChange, request.UserUid);
        }

        // The store is updated before the audit entry is written. If the audit write fails, the
        // change has already been persisted.
        Users.Update(person with { IsSalesperson = request.IsSalesperson });
        await AuditPersonAsync(actor, request.UserUid,
            $"is_salesperson={(person.IsSalesperson ? 1 : 0)}",
            $"is_salesperson={(request.IsSalesperson ? 1 : 0)}",
            cancellationToken).ConfigureAwait(false);
        return new(SalespersonVerdict.Accepted, request.UserUid);
    }
}

/// <summary>
/// Set (or clear) one person's own commission terms
/// — the rate (bp) or the flat amount (e4), the person's alone. The same
/// ranges the shop default holds.
/// </summary>
[EditionFeature(Feature.Payments)]
public sealed class SetCommissionRateOperation : SalespersonOperation<CommissionRateChange>
{
    /// <summary>Compose the operation.</summary>
    public SetCommissionRateOperation(IUserStore users, IAuditWriter audit, Guid branchUid,
        Func<Guid?> registerUid, BranchRoleSource? branchRole = null)
        : base(users, audit, branchUid, registerUid, branchRole)
    {
    }

    /// <inheritdoc />
    protected override PermissionKey RequiredPermission => Permissions.PaySetup;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override async Task<SalespersonOutcome> ExecuteAsync(UserActor actor, CommissionRateChange request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // These request-only checks run before the store lookup, so a malformed request is refused
        // even for an unknown person.
        if (request.RateBp is { } rateBp && (rateBp < 0 || rateBp > 10000))
        {
            return new(SalespersonVerdict.RateOutOfRange, request.UserUid);
        }

        // A rate and a flat amount are exclusive. Both null clears both overrides, and the person
        // then falls back to the shop default.
        if (request.RateBp is not null && request.FlatE4 is not null)
        {
            return new(SalespersonVerdict.RateAndAmount, request.UserUid);
        }

        // The amount must be a whole multiple of the shop's smallest unit. Example: DecimalPlaces
        // 2 requires amountE4 % 100 == 0, so 12 300 (1.23) passes and 12 345 fails. DecimalPlaces
        // is range-checked before Pow10 sees it, so the exponent stays within 0..4.
        if (request.FlatE4 is { } amountE4
            && (amountE4 < 0 || request.DecimalPlaces is < 0 or > 4
                || amountE4 % Pow10(4 - request.DecimalPlaces) != 0))
        {
            return new(SalespersonVerdict.AmountOutOfRange, request.UserUid);
        }

        var person = Users.Find(request.UserUid);
        if (person is null)
        {
            return new(SalespersonVerdict.UnknownPerson, request.UserUid);
        }

        if (person.Status == UserStatus.Archived)
        {
            return new(SalespersonVerdict.Archived, request.UserUid);
        }

        // The comparison covers both fields, so switching from a rate to an equal-valued amount
        // still counts as a change. An identical request writes nothing and is not audited.
        if (person.CommissionRateBp == request.RateBp && person.CommissionFlatE4 == request.FlatE4)
        {
            return new(SalespersonVerdict.NoChange, request.UserUid);
        }

        Users.Update(person with { CommissionRateBp = request.RateBp, CommissionFlatE4 = request.FlatE4 });
        await AuditPersonAsync(actor, request.UserUid, RateLine(person.CommissionRateBp, person.CommissionFlatE4),
            RateLine(request.RateBp, request.FlatE4), cancellationToken).ConfigureAwait(false);
        return new(SalespersonVerdict.Accepted, request.UserUid);
    }

    /// <summary>
    /// A cleared rate is written as an empty value. The flat part appears only when one is set, so
    /// the before and after lines show exactly which override changed.
    /// </summary>
    private static string RateLine(int? rateBp, long? flatE4) =>
        $"commission_rate_bp={rateBp?.ToString(CultureInfo.InvariantCulture) ?? string.Empty}" +
        (flatE4 is { } e4 ? $"; commission_flat_e4={e4.ToString(CultureInfo.InvariantCulture)}" : string.Empty);

    /// <summary>10^exponent, overflow-free for the exponents this surface reaches (0..4).</summary>
    private static long Pow10(int exponent)
    {
        // The loop stays in long, and for exponents 0..4 the result is at most 10 000.
        long value = 1;
        for (var i = 0; i < exponent; i++)
        {
            value *= 10;
        }

        return value;
    }
}
