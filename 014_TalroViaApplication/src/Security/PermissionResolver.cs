using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Computes a person's effective permission set as the exact union of their roles' sets and the
/// Administrator invariant — nothing else, and nothing derived from case, spelling, or origin.
///
/// <para>
/// The most-permissive merge is deliberate. A role can only add; there
/// is no deny list, no override, and no precedence between roles. Removing access is done by
/// taking the role off and re-evaluating.
/// </para>
///
/// <para>
/// An administrator additionally holds every key in <c>ShippedRoles.AdministratorCore</c>, each
/// unbounded. Archived roles and null entries contribute nothing. A person with no permissions at
/// all resolves to <c>EffectivePermissionSet.None</c>.
/// </para>
///
/// <para>
/// Pure logic, no side effects: the session calls this as its resolver, and the gate and the UI
/// both ask the session, so they cannot disagree about what a person may do.
/// </para>
/// </summary>
public static class PermissionResolver
{
    /// <summary>
    /// <paramref name="isAdministrator"/> is stated separately rather than inferred from a role
    /// named "Administrator", because a role carries no claim to that status
    /// (a flag, not a name).
    /// </summary>
    /// <remarks>
    /// <paramref name="roles"/> is the person's assigned roles. The caller must supply every
    /// role that applies to the person: "effective" means the union over all assignments.
    /// Passing only the first assignment is the bug this signature makes obvious, which is why
    /// it takes a sequence.
    /// </remarks>
    public static EffectivePermissionSet Resolve(bool isAdministrator, IEnumerable<Role> roles)
    {
        // Only the sequence is checked here; a null element inside it is skipped below rather than
        // rejected.
        ArgumentNullException.ThrowIfNull(roles);

        var merged = new List<KeyValuePair<PermissionKey, PermissionLimit>>();
        foreach (var role in roles)
        {
            // Archived roles are skipped entirely, so archiving a role removes its grants at the
            // next resolve without editing the role itself.
            if (role is null || role.IsArchived)
            {
                continue;
            }

            // Duplicates across roles are kept here; combining a key granted twice is left to
            // EffectivePermissionSet.Of, which is expected to merge limits the most-permissive
            // way.
            merged.AddRange(role.Permissions);
        }

        // Added after the roles, so an administrator's unbounded grant meets any bounded grant of
        // the same key from a role; under the union rule unbounded wins.
        if (isAdministrator)
        {
            foreach (var granted in ShippedRoles.AdministratorCore)
            {
                merged.Add(new KeyValuePair<PermissionKey, PermissionLimit>(granted, PermissionLimit.Unbounded));
            }
        }

        // An empty list maps to the shared None instance, so a person with no live roles and no
        // administrator flag holds nothing.
        return merged.Count == 0 ? EffectivePermissionSet.None : EffectivePermissionSet.Of(merged);
    }
}
