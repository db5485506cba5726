using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using AuditValue = TalroVia.Core.Auditing.AuditValue;

namespace TalroVia.Application.Customers;

/// <summary>
/// Where the credit limit that applies to a sale comes from, in the order an operator means it:
/// THIS customer's own number where they set one; otherwise their group's number; otherwise
/// whatever the business has set its default to.
///
/// <para>Resolution happens where a number and a written policy are needed TOGETHER — the credit
/// guard and the terms sheet both want them, and "what is this customer's limit" must have one
/// answer rather than one in each caller.</para>
/// </summary>
public sealed class CreditLimitResolver
{
    private readonly ICustomerGroupStore groups;
    private readonly SettingsService settings;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;
    private readonly Currency currency;

    /// <param name="settings">
    /// Resolved for this branch and register, so one shop can run different defaults per till.
    /// </param>
    public CreditLimitResolver(
        ICustomerGroupStore groups,
        SettingsService settings,
        Guid branchUid,
        Guid? registerUid,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(settings);

        this.groups = groups;
        this.settings = settings;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        this.currency = currency;
    }

    /// <summary>
    /// The bottom of the chain: the limit that applies when a customer leaves theirs inherited and
    /// their group leaves theirs inherited too. Zero is a real answer (deny every credit sale); a
    /// negative value counts as zero rather than as "unlimited" — a default that said "no limit"
    /// would be the setting that silently disables the control.
    /// </summary>
    public Money ShopDefault
    {
        get
        {
            var scope = new SettingScopeContext(branchUid, registerUid, null);
            var resolved = settings.Effective(SettingsCatalog.CreditDefaultLimitSetting, in scope);
            // The setting is clamped at zero, so a stored -500 yields a zero limit (every credit
            // sale denied) rather than anything read as unlimited.
            return Money.FromScaledUnits(resolved.Value < 0 ? 0 : resolved.Value, currency);
        }
    }

    /// <summary>What applies to this customer right now, and where the number came from.</summary>
    public EffectiveCreditLimit Resolve(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        // A customer's own limit wins outright, including null (unlimited) and zero, without
        // looking at the walk-in flag or the group.
        if (!customer.Credit.InheritsLimit)
        {
            return new EffectiveCreditLimit(customer.Credit.Limit, CreditLimitSource.Customer);
        }

        // Checked before the group lookup so an inheriting walk-in can never pick up a group limit
        // or the shop default.
        if (customer.IsWalkIn)
        {
            // A walk-in is the anonymous buyer. Their group membership, if any, is inherited along
            // with everything else and says nothing about what an unidentified buyer may owe. They
            // are offered no credit at all; the value is here so that a guard which asked anyway
            // would get an answer it can deny on, not one that reads as "no limit configured".
            return new EffectiveCreditLimit(Money.Zero(currency), CreditLimitSource.Customer);
        }

        // A group with no limit or a negative one falls through to the shop default; only zero or
        // above counts as a group setting. For example, a group at -1 yields the shop default, a
        // group at 0 yields a zero limit.
        if (customer.GroupUid is { } groupUid
            && groups.Find(groupUid) is { CreditLimitScaledUnits: >= 0 } group)
        {
            return new EffectiveCreditLimit(
                Money.FromScaledUnits(group.CreditLimitScaledUnits!.Value, currency),
                CreditLimitSource.Group);
        }

        return new EffectiveCreditLimit(ShopDefault, CreditLimitSource.ShopDefault);
    }

    /// <summary>
    /// The terms as they bite, with inheritance resolved away. What a sale is judged against;
    /// the person's own setting is left untouched.
    /// </summary>
    public CreditTerms EffectiveTerms(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var effective = Resolve(customer);
        // InheritsLimit is cleared on the copy so the credit check treats the resolved number as
        // final and does not try to resolve it a second time.
        return customer.EffectiveCredit with
        {
            Limit = effective.Limit,
            InheritsLimit = false,
        };
    }
}

/// <summary>How a set of credit terms came out.</summary>
public enum CreditTermsVerdict
{
    /// <summary>Stored. Nothing about the customer but the terms changed.</summary>
    Applied = 0,

    /// <summary>Nobody is stored under that uid.</summary>
    UnknownCustomer = 1,

    /// <summary>
    /// A walk-in buys for cash and nothing else. Saying no leaves their terms exactly as they were.
    /// </summary>
    WalkInTakesNoCredit = 2,

    /// <summary>Unlimited is a missing limit, not a negative number; a negative limit is a mistake.</summary>
    LimitNegative = 3,

    /// <summary>A period has to be zero for "payable on receipt" or above it; a negative one is a mistake.</summary>
    PeriodNegative = 4,

    /// <summary>
    /// The values already saved, so nothing was written and nothing was audited.
    /// </summary>
    NoChange = 5,
}

/// <summary>One edit to a customer's credit terms, as typed.</summary>
/// <param name="Limit">Money above the amount owed that credit allows; <c>null</c> is unlimited credit.</param>
/// <param name="PeriodDays">Days after the sale a balance falls due; zero is due on receipt.</param>
/// <param name="Policy">
/// What happens when a sale would go past <paramref name="Limit"/>; <c>null</c> accepts whatever the
/// business-wide default says at the moment a sale is judged.
/// </param>
/// <param name="IsManuallyBlocked">
/// Takes this customer off credit regardless of the numbers above, for somebody who pays before
/// goods leave even though their limit has headroom. Cleared the same way it was set, by this.
/// </param>
/// <param name="InheritLimit">
/// Let the customer's group or the shop default decide rather than setting their own number.
/// </param>
public readonly record struct CreditTermsEdit(
    Guid CustomerUid,
    Money? Limit,
    int PeriodDays,
    CreditBreachPolicy? Policy,
    bool IsManuallyBlocked,
    bool InheritLimit = false);

/// <summary>The outcome of a credit edit, phrased by the caller rather than in here.</summary>
public readonly record struct CreditTermsOutcome(
    CreditTermsVerdict Verdict,
    Guid Uid,
    CreditTerms Terms);

/// <summary>
/// Everything credit for one branch and register: the limits that apply, the terms editor and the
/// check a credit sale is judged by.
/// </summary>
public sealed class CreditAdministration
{
    private readonly SettingsService settings;
    private readonly Guid branchUid;
    private readonly Guid? registerUid;

    public CreditAdministration(
        ICustomerStore customers,
        IPartyLedgerStore ledger,
        SettingsService settings,
        ICustomerGroupStore groups,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        BranchRoleSource? branchRole = null)
    {
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(ledger);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(audit);

        this.settings = settings;
        this.branchUid = branchUid;
        this.registerUid = registerUid;
        Customers = customers;
        Ledger = ledger;
        Currency = currency;
        Limits = new CreditLimitResolver(groups, settings, branchUid, registerUid, currency);
        SetTerms = new SetCreditTermsOperation(customers, audit, branchUid, registerUid, currency, branchRole);
    }

    public CreditLimitResolver Limits { get; }

    public SetCreditTermsOperation SetTerms { get; }

    public ICustomerStore Customers { get; }

    public IPartyLedgerStore Ledger { get; }

    public Currency Currency { get; }

    /// <summary>The breach policy that applies where a customer's terms name none.</summary>
    public CreditBreachPolicy BusinessDefaultPolicy
    {
        get
        {
            var scope = new SettingScopeContext(branchUid, registerUid, null);
            // Read on every access, so a change to the setting applies to the next sale without
            // rebuilding this object.
            return CreditCheck.Parse(settings.Effective(SettingsCatalog.CreditBreachPolicySetting, in scope).Value);
        }
    }

    /// <summary>Judges a credit sale of <paramref name="requested"/> against the customer's effective terms.</summary>
    public CreditVerdict Evaluate(Guid customerUid, Money pendingInCart, Money requested)
    {
        var customer = Customers.Find(customerUid);
        // An unknown customer is denied with every amount zero, and the requested amount is echoed
        // back so the caller can still show what was asked.
        if (customer is null)
        {
            return new CreditVerdict(
                CreditDecision.Block,
                Money.Zero(Currency),
                Money.Zero(Currency),
                Money.Zero(Currency),
                requested);
        }

        // The ledger's outstanding balance and the cart's pending total are passed separately, so
        // the check covers both what is already owed and what is still being rung up.
        return CreditCheck.Evaluate(
            Limits.EffectiveTerms(customer),
            Ledger.BalanceOf(customerUid, PartyKind.Customer).Outstanding,
            pendingInCart,
            requested,
            BusinessDefaultPolicy);
    }
}

/// <summary>
/// Administers what each customer may owe and for how long, for the shops that sell on account.
///
/// <para>Deliberately its own operation rather than a change to <see cref="EditCustomerOperation"/>:
/// who gets credit and how much is a decision about the BUSINESS with a permission and a guard of its
/// own, and it must be possible to grant or withdraw terms without anyone being entitled to rewrite
/// the rest of the customer — or the other way around.</para>
/// </summary>
public sealed partial class SetCreditTermsOperation : GuardedOperation<CreditTermsEdit, CreditTermsOutcome>
{
    private readonly ICustomerStore customers;
    private readonly Currency currency;

    internal SetCreditTermsOperation(
        ICustomerStore customers,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        Currency currency,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        this.customers = customers;
        this.currency = currency;
    }

    protected override PermissionKey RequiredPermission => Permissions.CustomerEditCredit;
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;
    /// <summary>
    /// Credit terms cannot be changed while the operation's lock is in force.
    /// </summary>
    protected override bool BlockedWhileLocked => true;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Customer;

    protected override async Task<CreditTermsOutcome> ExecuteAsync(
        UserActor actor, CreditTermsEdit request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var before = customers.Find(request.CustomerUid);
        if (before is null)
        {
            return new CreditTermsOutcome(CreditTermsVerdict.UnknownCustomer, request.CustomerUid, default);
        }

        // Credit on a walk-in that identifies nobody would let anyone line up in the queue and walk
        // off owing it. Only an explicit limit of zero or less may be stored on one.
        if (before.IsWalkIn && (request.InheritLimit || request.Limit is not { ScaledUnits: <= 0 }))
        {
            return new CreditTermsOutcome(CreditTermsVerdict.WalkInTakesNoCredit, request.CustomerUid, before.EffectiveCredit);
        }

        // Skipped when inheriting, since the typed limit is thrown away and replaced with zero
        // below.
        if (!request.InheritLimit && request.Limit is { ScaledUnits: < 0 } negativeLimit)
        {
            return new CreditTermsOutcome(CreditTermsVerdict.LimitNegative, request.CustomerUid, before.EffectiveCredit);
        }

        if (request.PeriodDays < 0)
        {
            return new CreditTermsOutcome(CreditTermsVerdict.PeriodNegative, request.CustomerUid, before.EffectiveCredit);
        }

        // An inheriting customer stores a zero limit of their own and the inherit flag; the limit
        // that applies is resolved when a sale is judged.
        var terms = new CreditTerms(
            request.InheritLimit ? Money.Zero(currency) : request.Limit,
            request.PeriodDays,
            request.Policy,
            false,
            request.InheritLimit);

        // Both the terms and the block flag must match for NoChange; toggling only the block still
        // saves and audits.
        if (before.Credit == terms && before.IsCreditBlocked == request.IsManuallyBlocked)
        {
            return new CreditTermsOutcome(CreditTermsVerdict.NoChange, request.CustomerUid, before.EffectiveCredit);
        }

        var after = before with
        {
            Credit = terms,
            IsCreditBlocked = request.IsManuallyBlocked,
        };
        // Saved before the audit is written, so a failed or cancelled audit call leaves the change
        // stored without its audit entry.
        customers.Save(after);

        await AuditAsync(
                actor,
                AuditAction.PartyFinancialFieldEdited,
                AuditEntityType.Customer,
                request.CustomerUid,
                AuditValue.FromText(Describe(before.EffectiveCredit)),
                AuditValue.FromText(Describe(after.EffectiveCredit)),
                cancellationToken)
            .ConfigureAwait(false);

        return new CreditTermsOutcome(CreditTermsVerdict.Applied, request.CustomerUid, after.EffectiveCredit);
    }

    /// <summary>The terms in the words the audit trail keeps: limit in scaled units ("none" when
    /// unlimited), period, policy, block and inheritance.</summary>
    private static string Describe(CreditTerms terms) =>
        string.Create(CultureInfo.InvariantCulture,
            $"limit={(terms.Limit is { } limit ? limit.ScaledUnits.ToString(CultureInfo.InvariantCulture) : "none")};period={terms.PeriodDays};policy={(terms.Policy?.ToString() ?? "default")};blocked={terms.IsManuallyBlocked};inherits={terms.InheritsLimit}");
}
