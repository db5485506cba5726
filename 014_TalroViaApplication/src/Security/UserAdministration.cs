using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Security;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

/// <summary>
/// The verifiers prepared for an administrator's password and PIN, persisted together.
/// </summary>
public sealed class PreparedAdministratorCredentials
{
    /// <summary>
    /// Both verifiers are required, so an instance always carries a password and a PIN verifier
    /// together.
    /// </summary>
    public PreparedAdministratorCredentials(CredentialVerifier password, CredentialVerifier pin)
    {
        ArgumentNullException.ThrowIfNull(password);
        ArgumentNullException.ThrowIfNull(pin);

        Password = password;
        Pin = pin;
    }

    /// <summary>Verifier for the password.</summary>
    public CredentialVerifier Password { get; }

    /// <summary>Verifier for the PIN.</summary>
    public CredentialVerifier Pin { get; }
}

/// <summary>
/// Verdict, plus the credential standing and the prepared verifiers when there are any.
/// </summary>
public readonly record struct PreparedCredentialOutcome(
    UserAdministrationVerdict Verdict,
    TalroVia.Domain.Security.CredentialVerdict? CredentialVerdict,
    PreparedAdministratorCredentials Credentials
);

/// <summary>
/// A role: its identity, name, presentation and permission bag.
/// </summary>
public sealed record Role
{
    /// <summary>
    /// Starts empty so a role built without Permissions still answers Carries and Render without a
    /// null check.
    /// </summary>
    private readonly IReadOnlyDictionary<PermissionKey, PermissionLimit> permissions =
        new Dictionary<PermissionKey, PermissionLimit>();

    /// <summary>Identity of this role.</summary>
    public required Guid Uid { get; init; }

    /// <summary>The role's name.</summary>
    public required string Name { get; init; }

    /// <summary>The name trimmed and lower-cased, for comparing names.</summary>
    public string NormalisedName => Normalise(Name);

    /// <summary>The human-readable description of the role.</summary>
    public string Description { get; init; } = string.Empty;

    /// <summary>The role's colour.</summary>
    public string Colour { get; init; } = string.Empty;

    /// <summary>True when this is one of the system roles.</summary>
    public bool IsSystem { get; init; }

    /// <summary>True once the role has been archived.</summary>
    public bool IsArchived { get; init; }

    /// <summary>Permission bag of the role, as PermissionLimit keyed by PermissionKey.</summary>
    public IReadOnlyDictionary<PermissionKey, PermissionLimit> Permissions
    {
        get => permissions;
        init
        {
            // Null is refused so the bag is never null once set; an empty dictionary is the way to
            // express no permissions.
            ArgumentNullException.ThrowIfNull(value);
            permissions = value;
        }
    }

    /// <summary>
    /// Trims and lower-cases with the invariant culture, so " Manager " and "manager" compare equal
    /// whatever the current culture.
    /// </summary>
    public static string Normalise(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        return name.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Tests only that the key is present; the limit stored against it is not consulted.
    /// </summary>
    public bool Carries(PermissionKey permission) => permissions.ContainsKey(permission);

    /// <summary>
    /// Renders holdings as a comma-separated list ordered by permission name; a held, bounded limit is
    /// written as <c>name=units</c>.
    /// </summary>
    public static string Render(IEnumerable<KeyValuePair<PermissionKey, PermissionLimit>> holdings)
    {
        ArgumentNullException.ThrowIfNull(holdings);

        // Ordinal ordering by name keeps the output stable across cultures. Only a held limit that
        // is not unbounded carries units, e.g. a key named "refund" with 5000 scaled units renders
        // as "refund=5000"; an unbounded or unheld entry renders as the bare name.
        return string.Join(',', holdings
            .OrderBy(holding => holding.Key.Name, StringComparer.Ordinal)
            .Select(holding => !holding.Value.IsUnbounded && holding.Value.IsHeld
                ? holding.Key.Name + "=" + holding.Value.ScaledUnits.ToString(CultureInfo.InvariantCulture)
                : holding.Key.Name));
    }
}

/// <summary>
/// The verdict of a role edit, the role it concerns, and how many users hold it.
/// </summary>
public readonly record struct RoleEditOutcome(RoleEditVerdict Verdict, Guid RoleUid, int HolderCount);

/// <summary>
/// A role to be created.
/// </summary>
public sealed record NewRole
{
    public required string Name { get; init; }

    public string Description { get; init; } = string.Empty;

    public string Colour { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to an empty bag, so a new role with no permissions named carries none.
    /// </summary>
    public IReadOnlyDictionary<PermissionKey, PermissionLimit> Permissions { get; init; } =
        new Dictionary<PermissionKey, PermissionLimit>();
}

/// <summary>
/// Replaces a role's permissions.
/// </summary>
public sealed record EditRolePermissions(Guid RoleUid, IReadOnlyDictionary<PermissionKey, PermissionLimit> Permissions);

/// <summary>
/// Assigns a role to a user.
/// </summary>
public readonly record struct RoleAssignment(Guid UserUid, Guid RoleUid);
