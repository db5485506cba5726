using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

/// <summary>Asks for one page of a group's members.</summary>
[EditionFeature(Feature.Customers)]
public sealed record GroupMembersRequest(
    Guid GroupUid,
    int Limit,
    int Offset,
    bool IncludeArchived)
{
    /// <summary>The most members one request may ask for.</summary>
    public const int MaxLimit = 200;
}
