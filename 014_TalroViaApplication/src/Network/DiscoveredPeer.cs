namespace TalroVia.Application.Network;

using TalroVia.Core.Editions;

/// <summary>A computer found on the local network.</summary>
/// <param name="Advertisement">What the computer announced about itself.</param>
/// <param name="Address">Where it was heard from.</param>
/// <param name="Source">How it was found.</param>
[EditionFeature(Feature.Connected)]
public sealed record DiscoveredPeer(PeerAdvertisement Advertisement, string Address, PeerSource Source);
