using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Tax;

/// <summary>
/// The Settings &gt; Tax shortcut that creates or reuses the ONE plain sales-tax group for a percentage.
///
/// A second visit with the same percentage FINDS the group the first visit made, and invocations on
/// one operation serialise on one lock, so a repeat is answered 'Found' rather than creating a
/// duplicate.
///
/// WHY A LOCK, "Found" AND "Created". Find-then-create is the race. The decision and the save run
/// under one lock, and a repeat is answered 'Found' so the caller can say "already there" rather than
/// record a false no-op.
///
/// 0% means no sales tax: the stored not-taxed exemption group is reused or activated, never
/// fabricated. A positive percentage gets one plain percentage component on the net amount.
/// </summary>
public sealed class EnsureSalesTaxGroupOperation : GuardedOperation<decimal, EnsureSalesTaxGroupOutcome>
{
    /// <summary>
    /// How many codes are tried -- the percentage's own code, then the same code suffixed -2 upwards --
    /// before the request is refused.
    /// </summary>
    private const int MaximumCodeAttempts = 99;

    private readonly ITaxGroupStore store;
    private readonly IIdGenerator ids;
    private readonly IClock clock;
    private readonly Action onChanged;

    /// <summary>
    /// Private lock object, so no outside code can take it. It serialises decisions only among
    /// calls on this one instance.
    /// </summary>
    private readonly object oneAtATime = new();

    public EnsureSalesTaxGroupOperation(
        ITaxGroupStore store,
        IIdGenerator ids,
        IClock clock,
        Action onChanged,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(clock);
        ArgumentNullException.ThrowIfNull(onChanged);
        this.store = store;
        this.ids = ids;
        this.clock = clock;
        this.onChanged = onChanged;
    }

    protected override PermissionKey RequiredPermission => Permissions.SettingsTax;

    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.TaxGroup;

    protected override async Task<EnsureSalesTaxGroupOutcome> ExecuteAsync(
        UserActor actor, decimal request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // An invalid percentage is answered before the lock is taken and before the store is read.
        if (!SalesTaxRates.IsValidPercent(request))
        {
            return new EnsureSalesTaxGroupOutcome(EnsureSalesTaxGroupVerdict.Invalid, null);
        }

        Decision decision;
        lock (oneAtATime)
        {
            // The list, the find and the save all happen under the lock. Otherwise two callers
            // could both miss the group and both create one.
            decision = request == 0m ? DecideNotTaxed() : DecidePercentage(request);
        }

        // The audit write sits outside the lock on purpose: an awaited continuation must never run
        // while a lock is held, and the decision is already made and saved by then. A repeat returns
        // at once without an audit row or a refresh signal.
        if (decision.Audit is { } entry)
        {
            await AuditAsync(
                actor, AuditAction.SettingChanged, AuditEntityType.TaxGroup, entry.GroupUid,
                entry.Before, entry.After, cancellationToken).ConfigureAwait(false);
            // The refresh signal fires only after the audit row is written. A found or refused
            // request never fires it.
            onChanged();
        }

        return decision.Outcome;
    }

    /// <summary>
    /// Nothing changed: a request this service refuses, or a percentage that already has its group.
    /// Answered without a save, an audit row or a signal.
    /// </summary>
    private static Decision Nothing(EnsureSalesTaxGroupVerdict verdict, Guid? groupUid = null)
        => new(new EnsureSalesTaxGroupOutcome(verdict, groupUid), Audit: null);

    /// <summary>
    /// 0% means no sales tax. An existing reusable not-taxed group is answered as found; otherwise
    /// the stored "PK-NONE" exemption group is activated, provided it is not archived, is not-taxed
    /// and is computable. It is never fabricated.
    /// </summary>
    private Decision DecideNotTaxed()
    {
        // This list is a snapshot taken under the lock. It is used both for the found check and
        // for the PK-NONE lookup.
        IReadOnlyList<TaxGroup> groups = store.ListGroups();

        // The effective clock time in Unix seconds decides which components apply, so a component
        // that is not yet valid is not counted.
        var found = SalesTaxRates.FindPlainGroup(groups, 0m, clock.Effective.ToUnixTimeSeconds());
        if (found is { } reused)
        {
            return Nothing(EnsureSalesTaxGroupVerdict.Found, reused);
        }

        // Reuse the existing not-taxed exemption group; never fabricate one.
        var exemption = groups.FirstOrDefault(g => string.Equals(g.Code, "PK-NONE", StringComparison.Ordinal));

        // Each condition refuses the request on its own. An archived, wrongly treated or
        // uncomputable PK-NONE group is left untouched.
        if (exemption is null || exemption.IsArchived
            || exemption.Treatment != TaxTreatment.NotTaxed || !exemption.IsComputable)
        {
            return Nothing(EnsureSalesTaxGroupVerdict.Unavailable);
        }

        // The count of activated components is recorded only in the audit text. The group uid in
        // the outcome is the existing one.
        var activated = ActivateTaxGroupOperation.ActivateInStore(store, exemption);
        return new Decision(
            new EnsureSalesTaxGroupOutcome(EnsureSalesTaxGroupVerdict.Created, exemption.Uid),
            new AuditEntry(
                exemption.Uid,
                AuditValue.FromText(FormattableString.Invariant($"{exemption.Code}: inactive")),
                AuditValue.FromText(FormattableString.Invariant($"{exemption.Code}: ACTIVE, {activated.Count} component(s), treatment {exemption.Treatment}"))));
    }

    private Decision DecidePercentage(decimal percent)
    {
        IReadOnlyList<TaxGroup> groups = store.ListGroups();

        // A repeat: nothing is written, so the next visit is an answer. The match is the rate the
        // group charges, not the code, so a group built differently is still reused.
        var found = SalesTaxRates.FindPlainGroup(groups, percent, clock.Effective.ToUnixTimeSeconds());
        if (found is { } reused)
        {
            return Nothing(EnsureSalesTaxGroupVerdict.Found, reused);
        }

        // Component codes are passed too, because the new component takes the same code as its
        // group.
        var code = FreeCode(percent, groups, store.ListComponents());

        // No free code within the bound: refuse rather than overwrite a group someone else owns.
        if (code is null)
        {
            return Nothing(EnsureSalesTaxGroupVerdict.Unavailable);
        }

        // The name is not checked for uniqueness. Only the code is.
        var name = SalesTaxRates.NameFor(percent);

        // These fields match what IsPlainComponent demands: Percentage, NetValue,
        // Always. ValidFromUtc 0 with no end makes it apply at every instant from 0
        // onward. Together these let FindPlainGroup answer Found for this rate on the next visit.
        var component = new TaxComponent(
            Uid: ids.NewId(),
            Code: code,
            Name: name,
            NameUrdu: null,
            RateType: TaxRateType.Percentage,
            Rate: TalroVia.Core.Monetary.TaxRate.FromPercent(percent),
            FixedAmount: null,
            CalculationBase: TaxCalculationBase.NetValue,
            Rounding: TalroVia.Core.Monetary.RoundingMode.HalfUp,
            EffectiveFromUtc: 0L,
            EffectiveToUtc: null,
            Authority: TaxAuthorityKind.Other,
            AuthorityCode: string.Empty,
            ReportingCode: null,
            IsActive: true,
            LegalReference: null,
            SourceVerifiedUtc: null,
            Origin: TaxDefinitionOrigin.Business,
            Condition: TaxComponentCondition.Always);

        // Standard treatment is what FindPlainGroup's positive-percentage branch filters on.
        // Any other treatment would never be found again, and each visit would create a new group.
        var group = new TaxGroup(
            Uid: ids.NewId(),
            Code: code,
            Name: name,
            NameUrdu: null,
            Treatment: TaxTreatment.Standard,
            Components: new[] { component },
            IsActive: true,
            IsArchived: false,
            LegalReference: null,
            SourceVerifiedUtc: null,
            Origin: TaxDefinitionOrigin.Business);

        // Component first, so a crash between the two writes can only leave an unreferenced
        // component -- never a group that cannot be computed.
        store.SaveComponent(component);
        // Both saves finish before the lock is released, so the next caller's ListGroups sees this
        // group.
        store.SaveGroup(group);

        return new Decision(
            new EnsureSalesTaxGroupOutcome(EnsureSalesTaxGroupVerdict.Created, group.Uid),
            new AuditEntry(
                group.Uid,
                AuditValue.Absent,
                AuditValue.FromText(FormattableString.Invariant($"{group.Code}: CREATED and ACTIVE, 1 component(s), {percent:0.##} % of net value, treatment {group.Treatment}"))));
    }

    /// <summary>
    /// The percentage's own code when it is free, else that code with the first free numeric suffix.
    /// Group codes and component codes are checked together, since the new group and its component
    /// share one code. Null once <see cref="MaximumCodeAttempts"/> have all been taken.
    /// </summary>
    private static string? FreeCode(
        decimal percent, IReadOnlyList<TaxGroup> groups, IReadOnlyList<TaxComponent> components)
    {
        // Example: 4.75 proposes "SALES-4p75". If that is taken, "SALES-4p75-2" is tried, then
        // "-3", up to "SALES-4p75-99".
        var proposed = SalesTaxRates.CodeFor(percent);
        // Ordinal comparison, so codes differing only in case count as distinct.
        var taken = new HashSet<string>(StringComparer.Ordinal);
        foreach (var group in groups) { taken.Add(group.Code); }
        foreach (var component in components) { taken.Add(component.Code); }

        // Attempt 1 is the bare code, so at most 98 suffixed codes are tried.
        for (var attempt = 1; attempt <= MaximumCodeAttempts; attempt++)
        {
            var candidate = attempt == 1
                ? proposed
                : FormattableString.Invariant($"{proposed}-{attempt}");

            if (!taken.Contains(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    private readonly record struct AuditEntry(Guid GroupUid, AuditValue Before, AuditValue After);

    private readonly record struct Decision(EnsureSalesTaxGroupOutcome Outcome, AuditEntry? Audit);
}

/// <summary>
/// The outcome of <see cref="EnsureSalesTaxGroupOperation"/>: the one group a typed percentage means.
/// </summary>
/// <param name="GroupUid">The group the percentage is (now) charged as; null when the request was
/// invalid or refused.</param>
public readonly record struct EnsureSalesTaxGroupOutcome(EnsureSalesTaxGroupVerdict Verdict, Guid? GroupUid);
