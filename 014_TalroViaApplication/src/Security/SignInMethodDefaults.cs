using System.Collections.Immutable;
using TalroVia.Core.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// Which method a person's account opens the sign-in screen with, given the roles they were assigned;
/// no store, no clock.
/// </summary>
public static class SignInMethodDefaults
{
    /// <summary>
    /// An administrator opens straight to the password prompt. Otherwise a strict role anywhere in the list
    /// opens the same way. The empty list is the PIN default.
    /// </summary>
    /// <param name="isAdministrator">Whether the account is an administrator.</param>
    /// <param name="roleUids">Every role UID held on the account's assignments.</param>
    public static bool StartsWithPin(bool isAdministrator, IEnumerable<Guid> roleUids)
    {
        ArgumentNullException.ThrowIfNull(roleUids);
        // Any strict role or administrator flag forces the password prompt; an empty role list
        // gives true.
        return !isAdministrator && !roleUids.Any(IsStrict);
    }

    /// <summary>
    /// Whether a granted role, by UID, is the administrator or manager role. A retired role UID resolves to
    /// the role that replaced it; a UID not listed as retired counts as itself.
    /// </summary>
    public static bool IsStrict(Guid roleUid)
    {
        // A retired UID is mapped one step to its replacement before the check; a replacement that
        // is itself retired is not followed further.
        var current = ShippedRoles.Retired.GetValueOrDefault(roleUid, roleUid);
        return current == ShippedRoles.AdministratorUid || current == ShippedRoles.ManagerUid;
    }
}
