using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// The details kept about a person whose employment is run from the till, rather than somebody who
/// only signs a register.
/// </summary>
[EditionFeature(Feature.Staff)]
public sealed record NewStaffMember
{
    /// <summary>The person's full name — and the source of the login handle.</summary>
    public required string FullName { get; init; }

    /// <summary>
    /// These default to empty rather than null, because both operations trim them.
    /// </summary>
    public string Phone { get; init; } = string.Empty;

    /// <summary>
    /// Stored trimmed, and may be left empty.
    /// </summary>
    public string JobTitle { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;

    /// <summary>The day employment began, if known.</summary>
    public DateOnly? JoinedOn { get; init; }
}

/// <summary>The editable part of a person's record. The login handle is deliberately not editable — people log in with it.</summary>
[EditionFeature(Feature.Staff)]
public sealed record StaffMemberDetails(
    Guid UserUid,
    string FullName,
    string Phone,
    string JobTitle,
    string Note,
    DateOnly? JoinedOn);

/// <summary>Asks for a person to be given app access under the given role.</summary>
[EditionFeature(Feature.Staff)]
public sealed record GiveAppAccessRequest(
    Guid UserUid,
    Guid RoleUid);
