using TalroVia.Core.Auditing;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Tax;

/// <summary>
/// Seeds the shipped tax groups into an installation that did not have them.
/// </summary>
/// <remarks>
/// <para>
/// Seeding runs when the tax module first runs on an installation that lacks the shipped groups.
/// A group already present is not touched, so the operation is safe to invoke on every start and an
/// operator's own group is never overwritten.
/// </para>
/// <para>Every shipped group and its components are inactive, so seeding changes nothing they trade.</para>
/// </remarks>
public sealed class TaxGroupSeeder
{
    private readonly ITaxGroupStore store;
    private readonly IAuditWriter audit;
    private readonly Guid branchUid;
    private readonly Guid systemActorUid;

    /// <summary>Initialises a new instance of the <see cref="TaxGroupSeeder"/> class.</summary>
    /// <param name="store">The store the groups are read from and written to.</param>
    /// <param name="audit">The audit writer.</param>
    /// <param name="branchUid">The branch audit evidence is attributed to.</param>
    /// <param name="systemActorUid">The system actor audit evidence is attributed to.</param>
    public TaxGroupSeeder(
        ITaxGroupStore store, IAuditWriter audit, Guid branchUid, Guid systemActorUid)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(audit);
        this.store = store;
        this.audit = audit;
        this.branchUid = branchUid;
        this.systemActorUid = systemActorUid;
    }

    /// <summary>Seeds every shipped group the store does not already hold.</summary>
    /// <returns>What was seeded and what was already present.</returns>
    public TaxSeedResult Seed()
    {
        // Component codes are compared ordinally, so codes differing only in case count as
        // distinct and both end up stored.
        HashSet<string> presentComponents = store.ListComponents()
            .Select(static component => component.Code).ToHashSet(StringComparer.Ordinal);
        int seededComponents = 0;

        // Components are saved before any group, so a group seeded below never refers to a
        // component the store lacks.
        foreach (TaxComponent component in ShippedTaxGroups.Components)
        {
            // A component already present is left as it is, even when its shipped definition
            // differs.
            if (presentComponents.Contains(component.Code))
            {
                continue;
            }

            store.SaveComponent(component);
            seededComponents++;
        }

        HashSet<string> presentGroups = store.ListGroups()
            .Select(static group => group.Code).ToHashSet(StringComparer.Ordinal);
        int seededGroups = 0;
        int existing = 0;

        // A group already present counts as existing and is neither saved nor audited, so a second
        // run over the same store seeds nothing and reports every shipped group as existing.
        foreach (TaxGroup group in ShippedTaxGroups.All)
        {
            if (presentGroups.Contains(group.Code))
            {
                existing++;
                continue;
            }

            store.SaveGroup(group);
            // Only groups are audited; a newly seeded component leaves no audit event of its own.
            AuditSeed(group);
            seededGroups++;
        }

        // The component count is not part of the existing figure, so a run that seeds only
        // components still reports zero seeded groups.
        return new TaxSeedResult(seededComponents, seededGroups, existing);
    }

    private void AuditSeed(TaxGroup group)
    {
        // Seeding has no prior state, so the before value is empty text and no register is named.
        audit.Enqueue(new AuditEvent
        {
            Action = AuditAction.SettingChanged,
            EntityType = AuditEntityType.TaxGroup,
            EntityUid = group.Uid,
            ActorUid = systemActorUid,
            BeforeValue = AuditValue.FromText(string.Empty),
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"{group.Code}: seeded INACTIVE with {group.Components.Count} component(s), treatment {group.Treatment}")),
            BranchUid = branchUid,
            RegisterUid = null,
            OnlineState = AuditOnlineState.Offline,
        });
    }
}
