using TalroVia.Core.Auditing;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Replaces the permission set a role grants — the one way a grant is added, removed or re-limited.</summary>
/// <remarks>Required: Permissions.RoleManage<br/>
/// Applied replaces the set and writes one audit row whose body is the delta. UnknownRole — no role carries the uid.
/// UndeclaredPermission — the set holds a permission this build does not declare. AdministratorCoreRemoved — the edit would
/// drop a core permission from the Administrator role. SelfElevation — the actor holds the role and the new set grants
/// something the actor lacks. Refusals write nothing.</remarks>
public sealed class EditRolePermissionsOperation : RoleOperation<EditRolePermissions>
{
    private readonly IUserRoleStore assignments;

    internal EditRolePermissionsOperation(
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

    protected override PermissionKey RequiredPermission => Permissions.RoleManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    protected override async Task<RoleEditOutcome> ExecuteAsync(UserActor actor, EditRolePermissions request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        var role = Roles.Find(request.RoleUid);
        if (role is null)
        {
            return new RoleEditOutcome(RoleEditVerdict.UnknownRole, request.RoleUid, 0);
        }

        if (!AllDeclared(request.Permissions))
        {
            return new RoleEditOutcome(RoleEditVerdict.UndeclaredPermission, role.Uid, 0);
        }

        // The Administrator role must keep every one of its core permissions.
        if (role.Uid == ShippedRoles.AdministratorUid
            && ShippedRoles.AdministratorCore.Any(core => !request.Permissions.ContainsKey(core)))
        {
            return new RoleEditOutcome(RoleEditVerdict.AdministratorCoreRemoved, role.Uid, 0);
        }

        var holders = assignments.HoldersOf(role.Uid);

        // The escalation rule applies when the actor edits a role they hold themselves.
        if (holders.Contains(actor.UserUid) && !GrantsNothingTheActorLacks(actor, role.Permissions, request.Permissions))
        {
            return new RoleEditOutcome(RoleEditVerdict.SelfElevation, role.Uid, holders.Count);
        }

        var before = role.Permissions;

        Roles.Update(role with { Permissions = request.Permissions });

        await AuditDeltaAsync(actor, role.Uid, before, request.Permissions, cancellationToken).ConfigureAwait(false);

        return new RoleEditOutcome(RoleEditVerdict.Applied, role.Uid, holders.Count);
    }
}
