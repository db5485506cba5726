using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Auditing;
using TalroVia.Core.Localisation;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>The outcome of a <see cref="RoleSeeder.Seed"/> run.</summary>
/// <param name="Created">The named roles created on this run -- every shipped role on a fresh
/// database, only the new ones on an upgraded database; empty on every later run.</param>
/// <param name="CatalogVersionChanged">Whether the recorded catalog version was rewritten,
/// so a caller can tell a first seed or an upgrade apart from a quiet startup.</param>
/// <param name="UndeclaredPermissions">Permission names a stored role carries that the
/// <em>running</em> build does not declare -- stale names the seeder deliberately leaves
/// in place, surfaced here so a caller can log them rather than discover
/// them at enrolment. Empty on every ordinary run.</param>
/// <param name="Widened">Named roles held from before an additive version that now carry
/// a permission they did not. Listed one per line as <c>role: permission</c> so a caller can
/// put them in front of an owner; empty on every ordinary run, and on an upgrade where no
/// holder lacks the new permission. An entry here has also been written to the audit trail,
/// attributed to the system actor, so the widening is on record whether or not anyone reads
/// this line.</param>
/// <param name="MergesAudited">The role merges audited on this run, one per line as
/// <c>from -> into: user</c>.</param>
public readonly record struct RoleSeedResult(
    IReadOnlyList<string> Created,
    bool CatalogVersionChanged,
    IReadOnlyList<string> UndeclaredPermissions,
    IReadOnlyList<string> Widened,
    IReadOnlyList<string>? MergesAudited = null);

/// <summary>Seeds the shipped roles and keeps the recorded catalog version honest.</summary>
/// <remarks>
/// The one writer of the shipped role grants: nothing
/// else composes those sets, so the sole-Owner invariant rests on this single
/// seeding path.
///
/// <para><b>What does not happen on an ordinary run.</b> A role that already exists is never
/// created again, even when the catalog has grown since it was seeded --
/// <see cref="TalroVia.Domain.Security.Role.LacksNewPermission"/> is how that version skew is
/// surfaced to whoever manages roles. The one exception is a permission in
/// <see cref="ShippedRoles.LaterGrants"/>, offered once to the stored named role it is shipped
/// for -- recorded in <see cref="RoleSeedResult.Widened"/> and written to the audit trail.</para>
/// </remarks>
public sealed class RoleSeeder
{
    private readonly IRoleStore roles;
    private readonly IPermissionCatalogVersionStore versions;
    private readonly IShippedRoleGrantStore grants;
    private readonly IAuditWriter audit;
    private readonly Guid systemActorUid;
    private readonly Guid branchUid;
    private readonly Func<MoneyDefaultScale?> moneyScale;
    private readonly IRoleMergeAuditStore? merges;

    /// <summary>Creates a seeder over the role, catalog-version and grant stores.</summary>
    public RoleSeeder(
        IRoleStore roles,
        IPermissionCatalogVersionStore versions,
        IShippedRoleGrantStore grants,
        IAuditWriter audit,
        Guid systemActorUid,
        Guid branchUid,
        Func<MoneyDefaultScale?> moneyScale,
        IRoleMergeAuditStore? merges = null)
    {
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(versions);
        ArgumentNullException.ThrowIfNull(grants);
        ArgumentNullException.ThrowIfNull(audit);
        ArgumentNullException.ThrowIfNull(moneyScale);
        this.roles = roles;
        this.versions = versions;
        this.grants = grants;
        this.audit = audit;
        this.systemActorUid = systemActorUid;
        this.branchUid = branchUid;
        this.moneyScale = moneyScale;
        this.merges = merges;
    }

    /// <summary>Brings the seeded roles and the catalog version up to date.</summary>
    public RoleSeedResult Seed()
    {
        var created = new List<string>();
        // The money scale is read once per run, so every shipped role created on this run is built
        // against the same scale.
        foreach (var role in ShippedRoles.All(moneyScale()))
        {
            // An existing uid is skipped whatever it now holds, so a role an owner has edited
            // keeps its edits across restarts.
            if (roles.Find(role.Uid) is not null) continue;  // never re-seed -- an owner's edit is not undone
            roles.Add(role);
            // Only a role actually added here is audited, so a quiet startup writes no creation
            // rows.
            AuditCreation(role);
            created.Add(role.Name);
        }

        // Runs after creation, so a role created on this run already carries its full shipped set
        // and only records each later grant as offered without widening it.
        var widened = OfferLaterGrants();

        // The version is read only after roles and grants are settled, so a run that fails earlier
        // leaves the old version on record and is retried in full next start.
        var stored = versions.Read();
        // The constant is the catalog version this build records; any other stored value,
        // including none, counts as a change.
        var changed = stored != 14;
        // Record only on an actual change, so a quiet startup leaves the recorded version as it is.
        if (changed)
            versions.Write(14, PermissionCatalog.Count);

        // Merges are audited last, after the version write, so a missing merge store never blocks
        // seeding.
        return new RoleSeedResult(created, changed, roles.UndeclaredPermissionNames(), widened, AuditRoleMerges());
    }

    /// <summary>Audits each pending role merge and marks it complete. A no-op with
    /// no store: the merge row is written first, then, where the flag was set, the flag change.</summary>
    private List<string> AuditRoleMerges()
    {
        var merged = new List<string>();
        // With no merge store the result carries an empty list rather than null.
        if (merges is null) return merged;

        foreach (var record in merges.Pending())
        {
            // Both names are resolved before anything is written, so each row shows readable names
            // even if a role is later removed.
            var from = NameOf(record.FromRoleUid);
            var into = NameOf(record.IntoRoleUid);

            // When the user already held the target role, the after value is absent because no
            // role was newly assigned.
            WriteMergeEntry(record.UserUid, AuditValue.FromText(from), record.HeldTarget ? AuditValue.Absent : AuditValue.FromText(into));
            // The flag row follows the merge row, so the trail reads the role change before the
            // permission it brought in.
            if (record.FlagSet) WriteMergeEntry(record.UserUid, AuditValue.FromFlag(false), AuditValue.FromFlag(true));

            // Completion comes only after both rows are written; a failure before this point
            // leaves the record pending and it is audited again next run.
            merges.Complete(record.UserUid, record.FromRoleUid);
            // Invariant formatting keeps the line stable across the machine's culture.
            merged.Add(FormattableString.Invariant($"{from} -> {into}: {record.UserUid}"));
        }

        return merged;
    }

    /// <summary>The role's name for the audit trail, falling back to its uid -- the audit row
    /// survives the role's deletion, which is the point of it.</summary>
    private string NameOf(Guid roleUid) =>
        roles.Find(roleUid)?.Name ?? roleUid.ToString("D", CultureInfo.InvariantCulture);

    /// <summary>One synchronous merge-audit row, attributed to the system actor, so the row is
    /// written before the merge is marked complete.</summary>
    private void WriteMergeEntry(Guid userUid, AuditValue before, AuditValue after) =>
        audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.PermissionChanged,
            EntityType = AuditEntityType.User,
            EntityUid = userUid,
            ActorUid = systemActorUid,
            BeforeValue = before,
            AfterValue = after,
            Reason = "role merge: the retired second Owner role replaced by the Administrator role (ADR-0139 D2)",
            BranchUid = branchUid,
            OnlineState = AuditOnlineState.Offline,
        }).ConfigureAwait(false).GetAwaiter().GetResult();

    /// <summary>
    /// Adds each <see cref="ShippedRoles.LaterGrants"/> permission to the named role it is
    /// shipped for, once, and returns what it changed.
    ///
    /// <para><b>Narrow by construction.</b> A permission already offered once on this database is
    /// not granted again -- a deployment that deliberately strips a shipped grant has expressed
    /// that intent and must not be pushed. A permission the role already carries is
    /// recorded as offered and left exactly alone; a missing one is added unbounded.</para>
    ///
    /// <para><b>Self-healing.</b> A database that ran this version before a permission joined the
    /// roster gets the entry on its next start -- the ledger has no row for it.</para>
    ///
    /// <para>Each change is audited (<see cref="AuditAction.RoleChanged"/>) with the granted
    /// permission's name as the after value; an entry already held writes nothing to the
    /// trail.</para>
    /// </summary>
    private List<string> OfferLaterGrants()
    {
        var applied = new List<string>();
        foreach (var grant in ShippedRoles.LaterGrants)
        {
            // The ledger is keyed by role uid and permission name, so a grant is offered at most
            // once per database even if an owner later removes it.
            if (grants.WasOffered(grant.RoleUid, grant.Permission.Name)) continue;

            var role = roles.Find(grant.RoleUid);
            // A role the owner has deleted is skipped and not recorded as offered, so it is
            // offered again if a role with that uid reappears.
            if (role is null) continue;

            if (role.Carries(grant.Permission))
            {
                // Recorded as not having changed the role: it already held it, nothing was changed and
                // nothing is audited.
                grants.RecordOffered(grant.RoleUid, grant.Permission.Name, changedTheRole: false);
                continue;
            }

            // A copy is built so the stored role's dictionary is not mutated; the indexer also
            // overwrites rather than throws.
            var after = new Dictionary<PermissionKey, PermissionLimit>(role.Permissions)
            {
                [grant.Permission] = PermissionLimit.Unbounded,
            };

            // The role is updated before the ledger row, so a failure between them grants again
            // harmlessly next run since the role then carries it.
            roles.Update(role with { Permissions = after });
            grants.RecordOffered(grant.RoleUid, grant.Permission.Name, changedTheRole: true);
            AuditWidening(role, grant);
            applied.Add($"{role.Name}: {grant.Permission.Name}");
        }

        return applied;
    }

    /// <summary>The trail half of <see cref="OfferLaterGrants"/> -- on the enqueue path the
    /// startup seeding uses, attributed to the system actor.</summary>
    private void AuditWidening(Role role, ShippedRoleGrant grant)
    {
        audit.Enqueue(new AuditEvent
        {
            Action = AuditAction.RoleChanged,
            EntityType = AuditEntityType.Role,
            EntityUid = role.Uid,
            ActorUid = systemActorUid,
            BeforeValue = AuditValue.FromText(string.Empty),
            AfterValue = AuditValue.FromText(grant.Permission.Name),
            BranchUid = branchUid,
            OnlineState = AuditOnlineState.Offline,
        });
    }

    /// <summary>Rewrite each named role that carries any of
    /// <see cref="ShippedRoles.MoneyCeilingPermissions"/> at exactly the
    /// <paramref name="from"/>-rendered ceiling to the <paramref name="to"/>-rendered one,
    /// preserving its per-permission scope. A custom role and a
    /// shipped role at another ceiling are never touched.</summary>
    public async Task<IReadOnlyList<string>> RescaleMoneyCeilingsAsync(
        MoneyDefaultScale from,
        MoneyDefaultScale to,
        Guid actorUid,
        CancellationToken cancellationToken = default)
    {
        var changed = new List<string>();
        if (from == to) return changed;

        // Iterates shipped definitions with no scale argument, so limit is the unscaled shipped
        // value that both scales are applied to.
        foreach (var role in ShippedRoles.All())
        {
            var stored = roles.Find(role.Uid);
            if (stored is null) continue;

            var after = new Dictionary<PermissionKey, PermissionLimit>(stored.Permissions);
            var rescaled = new List<string>();
            foreach (var (key, limit) in role.Permissions)
            {
                // Only permissions that are money ceilings in the shipped definition are
                // candidates.
                if (!ShippedRoles.IsMoneyCeiling(key, limit)) continue;
                // A permission the stored role has dropped, or holds in a non-ceiling form, is
                // left alone.
                if (!stored.Permissions.TryGetValue(key, out var held) || !ShippedRoles.IsMoneyCeiling(key, held)) continue;
                // The held value must equal the shipped value rendered at the old scale; any other
                // figure is an owner's choice and is kept.
                if (held.ScaledUnits != from.Apply(limit.ScaledUnits)) continue;

                var target = PermissionLimit.UpTo(to.Apply(limit.ScaledUnits));
                // A rescale that lands on the value already held produces no change and no audit
                // row.
                if (target == held) continue;
                after[key] = target;
                rescaled.Add($"{stored.Name}: {key.Name}");
            }
            // A role with nothing rescaled gets no update and no audit row.
            if (rescaled.Count == 0) continue;

            cancellationToken.ThrowIfCancellationRequested();
            roles.Update(stored with { Permissions = after });

            // The after dictionary holds every stored key, so indexing it by stored keys cannot
            // miss.
            var before = stored.Permissions.Where(holding => after[holding.Key] != holding.Value);
            // Keys new to after are included as well as changed ones, so the audit rows pair
            // exactly the altered holdings.
            var afterChanged = after.Where(holding => !stored.Permissions.TryGetValue(holding.Key, out var prior) || prior != holding.Value);

            // Awaited per role, so a cancelled run has audited every role it already updated.
            await audit.WriteAsync(new AuditEvent
            {
                Action = AuditAction.RoleChanged,
                EntityType = AuditEntityType.Role,
                EntityUid = stored.Uid,
                ActorUid = actorUid,
                BeforeValue = AuditValue.FromText(Role.Render(before)),
                AfterValue = AuditValue.FromText(Role.Render(afterChanged)),
                BranchUid = branchUid,
                OnlineState = AuditOnlineState.Offline,
            }, CancellationToken.None).ConfigureAwait(false);

            changed.AddRange(rescaled);
        }

        return changed;
    }

    /// <summary>The trail half of every seeding creation -- on the enqueue path the startup
    /// seeding uses, attributed to the system actor.</summary>
    private void AuditCreation(Role role)
    {
        audit.Enqueue(new AuditEvent
        {
            Action = AuditAction.RoleChanged,
            EntityType = AuditEntityType.Role,
            EntityUid = role.Uid,
            ActorUid = systemActorUid,
            BeforeValue = AuditValue.FromText(string.Empty),
            AfterValue = AuditValue.FromText(FormattableString.Invariant($"{role.Name}: seeded with {role.Permissions.Count} permissions")),
            BranchUid = branchUid,
            OnlineState = AuditOnlineState.Offline,
        });
    }
}
