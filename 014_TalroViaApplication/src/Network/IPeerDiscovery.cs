using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Finding other computers running Brarivan on this network.
///
/// A peer is a claim until a trust check is run against it. Being heard here
/// means only that something announced itself; it has not been asked who it is,
/// which branch it is part of, or whether its licence allows it to be there.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IPeerDiscovery : IAsyncDisposable
{
    /// <summary>
    /// Quiet on a network that does not carry these broadcasts, because this is
    /// the same category as Retail's mDNS floor looking for a printer the site
    /// does not have: a finding, not a fault. Reporting it as one would teach
    /// an operator to ignore a real problem.
    /// </summary>
    Task<DiscoveryStartVerdict> StartAsync(PeerAdvertisement self, CancellationToken cancellationToken = default);

    /// <summary>
    /// Peers as they stand at <paramref name="asOf"/>, recorded but never
    /// aged: a computer that goes quiet must not quietly stop appearing on a
    /// screen where two of them should both still be there.
    /// </summary>
    IReadOnlyList<DiscoveredPeer> Peers(DateTimeOffset asOf);
}
