using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// One IP address seen claiming the same identity as this install.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record IdentitySighting(string Address, long InstallEpoch, DateTimeOffset Heard);

/// <summary>
/// One identity clash, with every address this install has heard claiming that identity.
/// </summary>
[EditionFeature(Feature.LanSync)]
public sealed record IdentityClash(
    Guid BranchUid,
    Guid DeviceUid,
    int Ordinal,
    string Name,
    bool InvolvesThisComputer,
    IReadOnlyList<IdentitySighting> Sightings);
