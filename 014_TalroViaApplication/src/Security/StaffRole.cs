using TalroVia.Core.Editions;

namespace TalroVia.Application.Security;

/// <summary>
/// A role as a staff management surface presents it: its uid, its name, and whether it
/// is the Administrator seed.
/// </summary>
[EditionFeature(Feature.Security)]
public sealed record StaffRole(Guid Uid, string Name)
{
    /// <summary>Whether this is the Administrator seed role.</summary>
    public bool IsOwner => Uid == ShippedRoles.AdministratorUid;
}
