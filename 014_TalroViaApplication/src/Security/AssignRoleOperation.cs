/*
 * Assigns a role to another user. The request passes a self check, a role lookup and an archived
 * check, and each refusal returns a verdict without writing anything. Only after all three does
 * the assignment store record the pair and one audit row record the role gained.
 */
using TalroVia.Core.Auditing;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Assigns a role to a user. Self-assignment, an unknown role and an archived role are refused.</summary>
public sealed class AssignRoleOperation : RoleOperation<RoleAssignment>
{
    /// <summary>
    /// The role store is only read here; this store is where the user and role pair is written.
    /// </summary>
    private readonly IUserRoleStore assignments;

    internal AssignRoleOperation(
        IRoleStore roles,
        IUserRoleStore assignments,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(roles, audit, branchUid, registerUid, branchRole)
    {
        this.assignments = assignments;
    }

    /// <summary>
    /// Assigning is gated by user management, not the role-management permission that the
    /// role-editing operations require.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.UserManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    protected override AuditEntityType RefusedEntityType => AuditEntityType.Role;

    protected override async Task<RoleEditOutcome> ExecuteAsync(UserActor actor, RoleAssignment request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // An actor may not assign a role to themselves.
        if (actor.UserUid == request.UserUid)
        {
            // The self check runs before the lookup, so naming oneself yields SelfElevation even
            // for a role uid that does not exist.
            return new RoleEditOutcome(RoleEditVerdict.SelfElevation, request.RoleUid, 0);
        }

        var role = Roles.Find(request.RoleUid);
        if (role is null)
        {
            return new RoleEditOutcome(RoleEditVerdict.UnknownRole, request.RoleUid, 0);
        }

        // An archived role is not assigned.
        if (role.IsArchived)
        {
            // Nothing is stored or audited, and the caller sees NoChange rather than a verdict of
            // its own.
            return new RoleEditOutcome(RoleEditVerdict.NoChange, request.RoleUid, 0);
        }

        assignments.Assign(request.UserUid, request.RoleUid);

        // This row's entity is the user uid, filed under the Role entity type. Its old side is
        // absent and its new side is the role's name.
        await AuditAsync(
                actor,
                AuditAction.RoleChanged,
                AuditEntityType.Role,
                request.UserUid,
                AuditValue.Absent,
                AuditValue.FromText(role.Name),
                cancellationToken)
            .ConfigureAwait(false);

        return new RoleEditOutcome(RoleEditVerdict.Applied, request.RoleUid, 0);
    }
}
