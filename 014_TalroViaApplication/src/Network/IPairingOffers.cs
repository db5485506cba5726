using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The coordinator's side of pairing.
///
/// An offer is produced here and nowhere else, because the service that lets
/// other computers in is a different one and may not depend on the part of
/// this system that shows a screen. The screen asks for an offer the same way
/// it asks for presence.
///
/// Claims are not carried here. A claim arrives on the network, and the
/// listener that carries it is the same seam LAN sync will use, so building a
/// second one for pairing now would be replaced the moment sync is built.
/// What this service does is the whole decision for whatever that seam hands
/// it, which is what makes the rest of pairing reachable without it.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IPairingOffers
{
    /// <summary>
    /// The only place an offer is produced. Claims arrive through the network listener, not through
    /// this interface.
    /// </summary>
    Task<PairingOffer> OfferAsync(CancellationToken cancellationToken = default);
}
