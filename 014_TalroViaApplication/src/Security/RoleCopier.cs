using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// "Copy" in the roles list: a new role with the same limits.
///
/// Copying goes through the same <see cref="NewRole"/> the grid's Add dialog submits:
/// the duplicated limits are the source's, and the name is whatever the operator types.
/// </summary>
[EditionFeature(Feature.RolesAndPermissions)]
public sealed class RoleCopier(RoleAdministration administration, IRoleStore roles)
{
    /// <summary>
    /// Both collaborators are checked once at construction, so the methods never see them null.
    /// </summary>
    private readonly RoleAdministration administration = administration
        ?? throw new ArgumentNullException(nameof(administration));

    private readonly IRoleStore roles = roles
        ?? throw new ArgumentNullException(nameof(roles));

    /// <summary>
    /// Whether the selected row can serve as the source of the menu command: a live
    /// role that is not the shipped Administrator.
    /// </summary>
    public static bool IsCopySource(Role role)
    {
        ArgumentNullException.ThrowIfNull(role);
        // Only live roles qualify, and the Administrator is excluded by uid, so a renamed
        // Administrator is still refused.
        return !role.IsArchived && role.Uid != ShippedRoles.AdministratorUid;
    }

    /// <summary>
    /// Copies a role under the name the operator gives the dialog, through the very
    /// command the grid's Add dialog submits.
    /// </summary>
    /// <param name="actor">Who is at the till.</param>
    /// <param name="name">The name typed into the dialog.</param>
    /// <param name="sourceUid">The role to copy the limits of.</param>
    /// <param name="cancellationToken">Passed on to the creation.</param>
    public async Task<GuardedOutcome<RoleEditOutcome>> CopyAsync(UserActor actor, string name, Guid sourceUid,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // A null name fails here, while an empty or duplicate name is left to the creation command
        // to judge.
        ArgumentNullException.ThrowIfNull(name);

        // The source is read once; a change to it after this point does not reach the copy.
        var source = roles.Find(sourceUid);

        // Archived roles and the shipped Administrator give the same UnknownRole outcome as a
        // missing uid, so the caller cannot tell them apart.
        if (source is null || !IsCopySource(source))
        {
            // A role that cannot be copied is reported the same as one that is not found.
            return new GuardedOutcome<RoleEditOutcome>(
                GuardVerdict.Executed,
                new RoleEditOutcome(RoleEditVerdict.UnknownRole, sourceUid, 0),
                Permissions.RoleManage,
                PermissionLimit.NotHeld,
                0L);
        }

        // Creation goes through the normal Add command, so its permission guard, name rules and
        // audit apply to copies exactly as to new roles.
        return await administration.Create.InvokeAsync(actor, new NewRole
        {
            Name = name,
            Description = source.Description,
            Colour = source.Colour,
            Permissions = new Dictionary<PermissionKey, PermissionLimit>(source.Permissions),
        }, cancellationToken).ConfigureAwait(false);
    }
}
