using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// What a change to a role's permissions would do, built before anything is saved.
/// </summary>
/// <param name="RoleUid">The role being changed.</param>
/// <param name="After">The set the change produces, verbatim as given.</param>
/// <param name="AuditBefore">The rendering of what the role grants now.</param>
/// <param name="AuditAfter">The rendering of what it will grant.</param>
/// <param name="Items">The two renderings as the interface shows them.</param>
/// <param name="Affected">The holders of the role.</param>
[EditionFeature(Feature.RolesAndPermissions)]
public sealed record RoleChangePreview(
    Guid RoleUid,
    IReadOnlyDictionary<PermissionKey, PermissionLimit> After,
    string AuditBefore,
    string AuditAfter,
    IReadOnlyList<RoleChangeItem> Items,
    IReadOnlyList<Guid> Affected)
{
    /// <summary>
    /// Whether the change says anything at all.
    /// </summary>
    public bool ChangesAnything => AuditBefore.Length > 0 || AuditAfter.Length > 0;

    /// <summary>Builds the preview for the change that would happen.</summary>
    /// <param name="role">What the grid holds now.</param>
    /// <param name="after">The set on the right of an editor.</param>
    /// <param name="assignments">The seam the holders are asked through.</param>
    public static RoleChangePreview Build(Role role, IReadOnlyDictionary<PermissionKey, PermissionLimit> after,
        IUserRoleStore assignments)
    {
        // All three inputs are required; a null fails here rather than halfway through the
        // rendering.
        ArgumentNullException.ThrowIfNull(role);
        ArgumentNullException.ThrowIfNull(after);
        ArgumentNullException.ThrowIfNull(assignments);

        // Both renderings come from the same delta, so an unchanged set yields two empty strings
        // and ChangesAnything reads false; the saved set itself is kept verbatim in After.
        var (before, wrote) = RoleDelta.Render(role.Permissions, after);

        // The holders are asked for after rendering, so an invalid permission set fails before the
        // store is consulted.
        return new RoleChangePreview(
            role.Uid,
            after,
            before,
            wrote,
            RoleChangeDescription.Describe(before, wrote),
            assignments.HoldersOf(role.Uid));
    }
}
