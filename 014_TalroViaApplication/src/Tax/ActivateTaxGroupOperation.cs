using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Tax;

/// <summary>
/// What Turning on adoption resolved to — one verdict per outcome, so the settings form
/// phrases its outcome without parsing a sentence.
/// </summary>
public readonly record struct TaxAdoptionOutcome(TaxAdoptionVerdict Verdict, Guid GroupUid);

/// <summary>
/// Turns one Set of taxes on as a deliberate, attributable admin act: the Set is looked up
/// by its Code, every one of its components is granted, and the Set is saved Active.
/// </summary>
/// <remarks>
/// The rules are enforced by the Originates/override pattern at the class level, never by
/// UI guard logic:
/// (1) coordinator-only — only the shell creates and executes this operation;
/// (2) the <see cref="Permissions.SettingsTax"/> permission;
/// (3) blocked while read-only;
/// (4) audited — a refused attempt is recorded against the tax group entity type, and a
/// granted one is recorded after the Set has been saved.
/// </remarks>
public sealed class ActivateTaxGroupOperation
    : GuardedOperation<string, TaxAdoptionOutcome>
{
    private readonly ITaxGroupStore store;
    private readonly Action onChanged;

    public ActivateTaxGroupOperation(
        ITaxGroupStore store, Action onChanged,
        IAuditWriter audit, Guid branchUid, Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(onChanged);
        this.store = store;
        this.onChanged = onChanged;
    }

    /// <summary>The settings-area tax permission.</summary>
    protected override PermissionKey RequiredPermission => Permissions.SettingsTax;

    /// <summary>CoordinatorOnly — the operation is originated by the shell's own pipeline.</summary>
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <summary>Blocked while read-only — an administrative act.</summary>
    protected override bool BlockedWhileLocked => true;

    protected override AuditEntityType RefusedEntityType => AuditEntityType.TaxGroup;

    /// <remarks>
    /// The business rules, read once:
    /// (a) the Set is found by Code in the UNFILTERED <see cref="ITaxGroupStore.ListGroups()"/>
    /// enumeration — never the catalogue, which omits Sets this build cannot compute;
    /// (b) unknown → <c>UnknownGroup</c>, nothing mutated;
    /// (c) Archived → <c>Archived</c>, nothing mutated;
    /// (d) NOT computable → <c>NotComputable</c>, never adopted on faith;
    /// (e) Active with every component active → <c>AlreadyActive</c>;
    /// (f) otherwise every component of the target is granted <c>IsActive</c> and the target
    /// is saved Active; then the grant is audited and <c>onChanged</c> fires.
    /// </remarks>
    protected override async Task<TaxAdoptionOutcome> ExecuteAsync(
        UserActor actor, string request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // Ordinal match, so codes differing only in case are different Sets; the first Set listed
        // with the code is the one acted on.
        TaxGroup? target = store.ListGroups().FirstOrDefault(group =>
            string.Equals(group.Code, request, StringComparison.Ordinal));
        if (target is null)
        {
            // No Set was found, so there is no Uid to report; Guid.Empty stands for "none" here.
            return new TaxAdoptionOutcome(TaxAdoptionVerdict.UnknownGroup, Guid.Empty);
        }
        // Archived is checked before computability, so an archived Set reports Archived even when
        // it also cannot be computed.
        if (target.IsArchived)
        {
            return new TaxAdoptionOutcome(TaxAdoptionVerdict.Archived, target.Uid);
        }
        if (!target.IsComputable)
        {
            return new TaxAdoptionOutcome(TaxAdoptionVerdict.NotComputable, target.Uid);
        }
        // A Set already Active but with a switched-off component is not AlreadyActive; it falls
        // through so the missing components get granted.
        if (target.IsActive
            && target.Components.All(component => component.IsActive))
        {
            return new TaxAdoptionOutcome(TaxAdoptionVerdict.AlreadyActive, target.Uid);
        }
        // The store is written before the audit entry, so the audit records a grant that has
        // already been saved.
        IReadOnlyList<TaxComponent> granted = ActivateInStore(store, target);
        await AuditAsync(
            actor,
            AuditAction.SettingChanged,
            AuditEntityType.TaxGroup,
            target.Uid,
            before: AuditValue.FromText(FormattableString.Invariant(
                $"{target.Code}: inactive")),
            after: AuditValue.FromText(FormattableString.Invariant(
                $"{target.Code}: ACTIVE, {granted.Count} component(s), treatment {target.Treatment}")),
            cancellationToken).ConfigureAwait(false);
        // Fires only after the audit write completes; a cancelled or failed audit leaves the store
        // changed with no onChanged call.
        onChanged();
        return new TaxAdoptionOutcome(TaxAdoptionVerdict.Activated, target.Uid);
    }

    /// <summary>
    /// The granting rule for the target Set: every component that is switched off is
    /// switched on and saved, and the Set is saved Active with the granted components.
    /// Internal so the unit suite reads the states this writes without a discovery double.
    /// </summary>
    internal static IReadOnlyList<TaxComponent> ActivateInStore(
        ITaxGroupStore store, TaxGroup target)
    {
        List<TaxComponent> granted = new();
        foreach (TaxComponent component in target.Components)
        {
            if (component.IsActive)
            {
                // Already-active components are kept in the list unsaved, so the Set is saved with
                // its full component list, not only the changed ones.
                granted.Add(component);
                continue;
            }
            // A copy with the flag set; the original component record is left as it was.
            TaxComponent turnedOn = component with { IsActive = true };
            store.SaveComponent(turnedOn);
            granted.Add(turnedOn);
        }
        // Components are saved one by one before the Set; if one save throws, the components saved
        // earlier stay switched on and the Set is not saved Active.
        store.SaveGroup(target with { IsActive = true, Components = granted });
        return granted;
    }
}
