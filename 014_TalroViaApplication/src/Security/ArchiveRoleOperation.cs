using TalroVia.Core.Auditing;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>Archives a role — refused while any user still holds it.</summary>
public sealed class ArchiveRoleOperation : RoleOperation<Guid>
{
    internal ArchiveRoleOperation(
        IRoleStore roles,
        IAuditWriter audit,
        Guid branchUid,
        Guid? registerUid,
        BranchRoleSource? branchRole = null)
        : base(roles, audit, branchUid, registerUid, branchRole)
    {
    }

    protected override PermissionKey RequiredPermission => Permissions.RoleManage;

    /// <inheritdoc />
    protected override OriginationClass Originates => OriginationClass.CoordinatorOnly;

    /// <inheritdoc />
    protected override bool BlockedWhileLocked => true;

    /// <inheritdoc />
    /// <remarks>Verdicts: Applied — the role is archived and one audit row written; UnknownRole — no role carries the uid;
    /// NoChange — already archived; RoleInUse — assignments still hold it, the count carried in the outcome.</remarks>
    protected override async Task<RoleEditOutcome> ExecuteAsync(UserActor actor, Guid request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);

        var role = Roles.Find(request);
        if (role is null)
        {
            return new RoleEditOutcome(RoleEditVerdict.UnknownRole, request, 0);
        }

        if (role.IsArchived)
        {
            return new RoleEditOutcome(RoleEditVerdict.NoChange, request, 0);
        }

        var held = Roles.CountHolders(request);
        if (held > 0)
        {
            return new RoleEditOutcome(RoleEditVerdict.RoleInUse, request, held);
        }

        Roles.Update(role with { IsArchived = true });

        await AuditAsync(
                actor,
                AuditAction.PermissionChanged,
                AuditEntityType.Role,
                request,
                AuditValue.FromFlag(false),
                AuditValue.FromFlag(true),
                cancellationToken)
            .ConfigureAwait(false);

        return new RoleEditOutcome(RoleEditVerdict.Applied, request, 0);
    }
}
