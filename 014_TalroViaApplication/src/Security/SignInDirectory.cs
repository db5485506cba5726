/*
 * Builds the list of people the sign-in screen may offer, reading users, role assignments and
 * credentials afresh on every call. Only active users with app access pass, and each becomes a
 * candidate before sorting. Credentials are only checked for existence, so no hash reaches a
 * candidate.
 */
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The given implementation of <see cref="ISignInDirectory"/>, reading the stores the administration
/// module writes.
/// </summary>
public sealed class SignInDirectory : ISignInDirectory
{
    private readonly IUserStore users;
    private readonly ICredentialStore credentials;
    private readonly IUserRoleStore assignments;

    /// <param name="users">To list.</param>
    /// <param name="credentials">Whose method hashes exist.</param>
    /// <param name="assignments">Whose roles.</param>
    public SignInDirectory(IUserStore users, ICredentialStore credentials, IUserRoleStore assignments)
    {
        ArgumentNullException.ThrowIfNull(users);
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentNullException.ThrowIfNull(assignments);
        this.users = users;
        this.credentials = credentials;
        this.assignments = assignments;
    }

    public IReadOnlyList<SignInCandidate> Candidates()
    {
        // Display names are compared ignoring case, so "Ana" and "ana" tie, and the ordinal
        // username comparison then fixes their order.
        return [.. users.List()
            .Where(user => user.Status == UserStatus.Active && user.HasAppAccess)
            .Select(Describe)
            .OrderBy(candidate => candidate.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(candidate => candidate.Username, StringComparer.Ordinal)];
    }

    private SignInCandidate Describe(User user)
    {
        var uid = user.Uid;
        var username = user.Username.Display;
        // An empty display name falls back to the username, so no candidate is shown or sorted
        // under a blank name.
        var displayName = user.DisplayName.Length > 0 ? user.DisplayName : user.Username.Display;
        // Archived roles are dropped, and the rest are ordered by name in the current culture.
        IReadOnlyList<string> roles = [.. assignments.RolesOf(user.Uid)
            .Where(role => !role.IsArchived)
            .Select(role => role.Name)
            .Order(StringComparer.CurrentCulture)];
        // PinAsDefault is passed on as stored; OffersPin only honours it when a PIN record was
        // found.
        return new SignInCandidate(
            uid,
            username,
            displayName,
            roles,
            user.IsAdministrator,
            user.PinAsDefault,
            credentials.Find(user.Uid, CredentialMethod.Pin) is not null,
            credentials.Find(user.Uid, CredentialMethod.Password) is not null,
            user.LastLoginAtEffectiveUtc);
    }
}
