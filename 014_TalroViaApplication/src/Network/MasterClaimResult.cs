using TalroVia.Application.Sync;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The outcome of asking one discovered neighbour to be the master.
/// </summary>
[EditionFeature(Feature.POS)]
public readonly record struct MasterClaimResult(
    DiscoveredPeer Peer,
    CoordinatorClaimVerdict Verdict);
