using System;
using System.Collections.Generic;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Persistence of roles.
///
/// <para><b>Matching by name requires normalised names.</b>
/// <see cref="FindByName"/> matches the already-normalised name, which is correct only because
/// the names in question pass through <see cref="Role.ValidateName"/> at the one place a name
/// is made. A backup or a hand-built <c>roles.json</c> can carry a spelling the seeder would
/// not produce: such a role finds no match here and is treated as a custom role.</para>
/// </summary>
public interface IRoleStore
{
    /// <summary>Find a role by uid, or <c>null</c>.</summary>
    Role? Find(Guid uid);

    /// <summary>
    /// Find a role by its normalised name, or <c>null</c>. Exact
    /// <see cref="string.Equals(string?, string?, StringComparison)"/> against the
    /// already-normalised name: every stored name passed <see cref="Role.ValidateName"/> at the
    /// one place a name is made.
    /// </summary>
    Role? FindByName(string normalisedName);

    /// <summary>Every role the database holds.</summary>
    IReadOnlyList<Role> List();

    /// <summary>Persist a new role.</summary>
    void Add(Role role);

    /// <summary>Replace a stored role's definition (same uid).</summary>
    void Update(Role role);

    /// <summary>How many users currently hold a role -- the Delete guard.</summary>
    int CountHolders(Guid roleUid);

    /// <summary>
    /// Permission names held by one or more stored roles that the running build does not
    /// declare -- a name that can match no declared permission but is still
    /// persisted, the leftover a recode or a retirement leaves behind. Reported rather than
    /// guessed at. The seeder reports these at startup. Unique and name-ordinal-sorted for a
    /// deterministic report.
    /// </summary>
    IReadOnlyList<string> UndeclaredPermissionNames();

    /// <summary>
    /// Resolve a batch of role uids to their definitions. Uids with no stored
    /// role are absent from the result. The default implementation is a loop over
    /// <see cref="Find"/>, correct for any store.
    /// </summary>
    IReadOnlyDictionary<Guid, Role> FindMany(IReadOnlyCollection<Guid> uids)
    {
        // A null batch throws rather than returning an empty result.
        ArgumentNullException.ThrowIfNull(uids);
        var resolved = new Dictionary<Guid, Role>();
        foreach (var uid in uids)
        {
            var role = Find(uid);
            // A uid with no stored role is left out rather than mapped to null; a repeated uid
            // resolves to a single entry.
            if (role is not null) resolved[uid] = role;
        }

        return resolved;
    }
}

/// <summary>
/// One pending role merge: the user merged, the retired role and the
/// Administrator role it was merged into, as the merge audit reads it.
/// </summary>
/// <param name="UserUid">The user merged.</param>
/// <param name="FromRoleUid">The retired role's uid.</param>
/// <param name="IntoRoleUid">The Administrator role's uid.</param>
/// <param name="HeldTarget">True when the user already held the Administrator role, so the
/// audit row records no newly assigned role.</param>
/// <param name="FlagSet">True when the retired role carried a permission the Administrator
/// did not, so the flag OR-fold added it -- audited as a flag change.</param>
public readonly record struct RoleMergeRecord(
    Guid UserUid,
    Guid FromRoleUid,
    Guid IntoRoleUid,
    bool HeldTarget,
    bool FlagSet);

/// <summary>
/// The user-to-role assignment store. Kept as its own seam from
/// <see cref="IUserStore"/> so the <see cref="Users.UserService"/> constructor stays untouched.
/// </summary>
public interface IUserRoleStore
{
    /// <summary>The roles currently assigned to a user.</summary>
    IReadOnlyList<Role> RolesOf(Guid userUid);

    /// <summary>
    /// Assign a role to a user; re-assigning a role the user already holds is a no-op.
    /// </summary>
    void Assign(Guid userUid, Guid roleUid);

    /// <summary>Remove a role from a user; removing a role the user does not hold is a no-op.</summary>
    void Unassign(Guid userUid, Guid roleUid);

    /// <summary>The uids of the users currently holding a role -- the role detail's holders pane.</summary>
    IReadOnlyList<Guid> HoldersOf(Guid roleUid);

    /// <summary>
    /// Roles by user over a set of users. Users without grants map to an empty
    /// list. The default implementation is a loop over <see cref="RolesOf"/>.
    /// </summary>
    IReadOnlyDictionary<Guid, IReadOnlyList<Role>> RolesOfMany(IReadOnlyCollection<Guid> userUids)
    {
        // A null set throws rather than returning an empty map.
        ArgumentNullException.ThrowIfNull(userUids);
        var grants = new Dictionary<Guid, IReadOnlyList<Role>>();
        // Every requested user gets an entry, even with no roles, so a caller can index the result
        // by any uid it passed; a repeated uid overwrites the same entry.
        foreach (var uid in userUids) grants[uid] = RolesOf(uid);
        return grants;
    }
}
