using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Creates a role a shop names itself from a name and the permissions the request carries.</summary>
/// <remarks>Required: Permissions.RoleManage<br/>
/// Applied adds the role and writes one audit row whose old side is empty and whose new side is the grant set. NameTaken
/// writes nothing — the name is blank or another role already carries it. UndeclaredPermission writes nothing — the set
/// holds a permission this build does not declare. SelfElevation writes nothing — the set grants something the actor
/// lacks.</remarks>
public sealed class CreateRoleOperation : RoleOperation<NewRole>
{
    private readonly IIdGenerator ids;

    internal CreateRoleOperation(
        IRoleStore roles,
        IIdGenerator ids,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(roles, audit, branchUid, registerUid, branchRole)
    {
        this.ids = ids;
    }

    protected override PermissionKey RequiredPermission => Permissions.RoleManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    protected override async Task<RoleEditOutcome> ExecuteAsync(UserActor actor, NewRole request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);

        // A blank name or one another role already carries is refused before anything is written.
        if (string.IsNullOrWhiteSpace(request.Name) || Roles.FindByName(Role.Normalise(request.Name)) is not null)
        {
            return new RoleEditOutcome(RoleEditVerdict.NameTaken, Guid.Empty, 0);
        }

        if (!AllDeclared(request.Permissions))
        {
            return new RoleEditOutcome(RoleEditVerdict.UndeclaredPermission, Guid.Empty, 0);
        }

        // A new role may grant nothing beyond what the actor holds.
        if (!GrantsNothingTheActorLacks(actor, new Dictionary<PermissionKey, PermissionLimit>(), request.Permissions))
        {
            return new RoleEditOutcome(RoleEditVerdict.SelfElevation, Guid.Empty, 0);
        }

        var role = new Role
        {
            Uid = ids.NewId(),
            Name = request.Name.Trim(),
            Description = request.Description,
            Colour = request.Colour,
            IsSystem = false,
            Permissions = request.Permissions,
        };
        Roles.Add(role);

        await AuditDeltaAsync(
                actor,
                role.Uid,
                new Dictionary<PermissionKey, PermissionLimit>(),
                role.Permissions,
                cancellationToken)
            .ConfigureAwait(false);

        return new RoleEditOutcome(RoleEditVerdict.Applied, role.Uid, 0);
    }
}
