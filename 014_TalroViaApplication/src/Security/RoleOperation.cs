using TalroVia.Core.Auditing;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>The shared shape of every role operation: guarded by a permission like any other operation, with helpers for
/// the escalation check, the declared-permission check and the audit row whose before and after are the old and new grant
/// sets.</summary>
public abstract class RoleOperation<TRequest> : GuardedOperation<TRequest, RoleEditOutcome>
{
    protected RoleOperation(
        IRoleStore roles,
        TalroVia.Core.Auditing.IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(audit, branchUid, registerUid, branchRole)
    {
        ArgumentNullException.ThrowIfNull(roles);
        Roles = roles;
    }

    protected IRoleStore Roles { get; }

    protected override AuditEntityType RefusedEntityType => AuditEntityType.Role;

    /// <summary>Whether the actor may grant the proposed set. Every permission in it must be one the actor holds; and where
    /// the proposed limit goes beyond the role's prior limit — newly held, newly unbounded, or a higher bound — the actor's
    /// own limit must cover the proposed one.</summary>
    /// <param name="actor">The signed-in actor.</param>
    /// <param name="before">The role's grant set before the change; an empty map when the role is being created.</param>
    /// <param name="after">The proposed grant set.</param>
    /// <returns>Whether the change grants nothing the actor lacks.</returns>
    protected static bool GrantsNothingTheActorLacks(
        UserActor actor,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> before,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> after)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);

        foreach (var (permission, limit) in after)
        {
            if (!actor.Permissions.Has(permission))
            {
                return false;
            }

            var priorLimit = before.TryGetValue(permission, out var prior) ? prior : PermissionLimit.NotHeld;
            if (limit.IsUnbounded ? !priorLimit.IsUnbounded : !priorLimit.IsHeld || (!priorLimit.IsUnbounded && limit.ScaledUnits > priorLimit.ScaledUnits))
            {
                var actorLimit = actor.Permissions is IPermissionLimits limits ? limits.LimitFor(permission) : PermissionLimit.NotHeld;
                if (limit.IsUnbounded ? !actorLimit.IsUnbounded : !actorLimit.Permits(limit.ScaledUnits))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>Writes the one audit row the operation owes, carrying the old and new grant sets.</summary>
    protected Task AuditDeltaAsync(
        UserActor actor,
        Guid roleUid,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> before,
        IReadOnlyDictionary<PermissionKey, PermissionLimit> after,
        CancellationToken cancellationToken)
    {
        var (oldValue, newValue) = RoleDelta.Render(before, after);
        return AuditAsync(
            actor,
            AuditAction.PermissionChanged,
            AuditEntityType.Role,
            roleUid,
            AuditValue.FromText(oldValue),
            AuditValue.FromText(newValue),
            cancellationToken);
    }

    /// <summary>Whether every permission in the set is one this build declares.</summary>
    protected static bool AllDeclared(IReadOnlyDictionary<PermissionKey, PermissionLimit> permissions)
    {
        ArgumentNullException.ThrowIfNull(permissions);
        return permissions.Keys.All(PermissionCatalog.IsDeclared);
    }
}
