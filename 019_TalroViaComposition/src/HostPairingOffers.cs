using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// Gives the Add a Till window its pairing offer, resolved by the host at the moment the window asks.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
internal sealed class HostPairingOffers : IPairingOffers
{
    private readonly ApplicationHost host;

    public HostPairingOffers(ApplicationHost host)
    {
        this.host = host;
    }

    public Task<PairingOffer> OfferAsync(CancellationToken cancellationToken = default)
    {
        // Resolved on each call, so the window never shows an offer cached from an earlier open.
        return host.OfferPairingAsync(cancellationToken);
    }
}
