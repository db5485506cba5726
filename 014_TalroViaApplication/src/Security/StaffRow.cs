using TalroVia.Core.Editions;
using TalroVia.Domain.Security;

namespace TalroVia.Application.Security;

[EditionFeature(Feature.StaffAccess)]
public sealed record StaffRow(
    Guid Uid,
    string Name,
    string Phone,
    string JobTitle,
    IReadOnlyList<StaffRole> Roles,
    bool IsAdministrator,
    bool HasAppAccess,
    UserStatus Status,
    DateTimeOffset? LastSignedInHere,
    DateTimeOffset? LockedOutUntil,
    int FailuresHere)
{
    /// <summary>
    /// Only archived staff drop off the list; every other status, including locked or inactive
    /// ones, still shows.
    /// </summary>
    public bool IsOnList => Status != UserStatus.Archived;
    /// <summary>
    /// Sign-in needs both app access and Active status; an administrator without app access still
    /// cannot sign in.
    /// </summary>
    public bool CanSignIn => HasAppAccess && Status == UserStatus.Active;
    /// <summary>
    /// Locked out on this computer at the instant the row was read: the lock's end is only
    /// carried while the lock holds.
    /// </summary>
    public bool IsLockedOutHere => LockedOutUntil is not null;
}
