using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The administrator's writes to roles, one operation each.
/// </summary>
public sealed class RoleAdministration
{
    public RoleAdministration(IRoleStore roles, IUserRoleStore assignments, IIdGenerator ids,
        IAuditWriter audit, Guid branchUid, Guid? registerUid, BranchRoleSource? branchRole = null)
    {
        // Stores and writers are checked here so a null fails at construction rather than on the
        // first operation; branchRole may stay null.
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(assignments);
        ArgumentNullException.ThrowIfNull(ids);
        ArgumentNullException.ThrowIfNull(audit);

        // Every operation receives the same branch, register and optional branch role source, so
        // all five write under one context.
        Create = new CreateRoleOperation(roles, ids, audit, branchUid, registerUid, branchRole);
        // Edit and assign also get the user-role store, since they concern role holders; create
        // only needs the id generator and archive neither.
        EditPermissions = new EditRolePermissionsOperation(roles, assignments, audit, branchUid, registerUid, branchRole);
        Archive = new ArchiveRoleOperation(roles, audit, branchUid, registerUid, branchRole);
        Assign = new AssignRoleOperation(roles, assignments, audit, branchUid, registerUid, branchRole);
        Unassign = new UnassignRoleOperation(roles, assignments, audit, branchUid, registerUid, branchRole);
    }

    /// <summary>Creates a role.</summary>
    public CreateRoleOperation Create { get; }

    /// <summary>Edits a role's permissions.</summary>
    public EditRolePermissionsOperation EditPermissions { get; }

    /// <summary>Archives a role.</summary>
    public ArchiveRoleOperation Archive { get; }

    /// <summary>Assigns a role to a user.</summary>
    public AssignRoleOperation Assign { get; }

    /// <summary>Unassigns a role from a user.</summary>
    public UnassignRoleOperation Unassign { get; }
}
