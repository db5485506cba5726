using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The common ground of the operations that add and edit staff records: they need the
/// user-management permission, and they audit against the person concerned.
/// </summary>
[EditionFeature(Feature.Staff)]
public abstract class StaffMemberOperation<TRequest>(
    IUserStore users,
    IAuditWriter audit,
    Guid branchUid,
    Func<Guid?> registerUid,
    BranchRoleSource? branchRole) : GuardedOperation<TRequest, StaffMemberOutcome>(audit, branchUid, registerUid, branchRole)
{
    protected IUserStore Users { get; } = users ?? throw new ArgumentNullException(nameof(users));

    /// <summary>
    /// Adding and editing both require the user-management permission; a refusal is audited against
    /// a user entity.
    /// </summary>
    protected override PermissionKey RequiredPermission => Permissions.UserManage;
    protected override AuditEntityType RefusedEntityType => AuditEntityType.User;

    protected bool IsAdministrator(UserActor actor)
    {
        var user = Users.Find(actor.UserUid);
        // Counts only an active administrator; a person who is not found, or who is not active, is
        // not one.
        return user is { IsAdministrator: true, Status: UserStatus.Active };
    }

    protected Task AuditPersonAsync(UserActor actor, AuditAction action, Guid userUid,
        AuditValue before, AuditValue after, CancellationToken cancellationToken)
        => AuditAsync(actor, action, AuditEntityType.User, userUid, before, after, cancellationToken);

    /// <summary>Each line is written as <c>field=value</c>, so reading it back says exactly what was written.</summary>
    protected static string Line(string field, string value)
        => FormattableString.Invariant($"{field}={value}");
}
