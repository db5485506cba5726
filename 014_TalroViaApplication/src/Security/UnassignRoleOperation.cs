/*
 * Removes a role from another user. A self check and a role lookup each return a refusal verdict
 * without writing. After both, the assignment store drops the pair and one audit row records the
 * role name lost.
 */
using TalroVia.Core.Auditing;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Unassigns a role from a user. Self-unassignment and an unknown role are refused.</summary>
public sealed class UnassignRoleOperation : RoleOperation<RoleAssignment>
{
    private readonly IUserRoleStore assignments;

    internal UnassignRoleOperation(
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
    /// Gated by user management, like assigning, rather than by role management.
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

        // An actor may not unassign a role from themselves.
        if (actor.UserUid == request.UserUid)
        {
            // Checked before the lookup, so naming oneself yields SelfElevation even for an
            // unknown role uid.
            return new RoleEditOutcome(RoleEditVerdict.SelfElevation, request.RoleUid, 0);
        }

        var role = Roles.Find(request.RoleUid);
        if (role is null)
        {
            return new RoleEditOutcome(RoleEditVerdict.UnknownRole, request.RoleUid, 0);
        }

        // An archived role may still be unassigned from an account that holds it.
        assignments.Unassign(request.UserUid, request.RoleUid);

        // This row mirrors the assign row: the user uid is the entity, the old side holds the role
        // name and the new side is absent.
        await AuditAsync(
                actor,
                AuditAction.RoleChanged,
                AuditEntityType.Role,
                request.UserUid,
                AuditValue.FromText(role.Name),
                AuditValue.Absent,
                cancellationToken)
            .ConfigureAwait(false);

        // The holder count is zero on every verdict this operation returns.
        return new RoleEditOutcome(RoleEditVerdict.Applied, request.RoleUid, 0);
    }
}
