using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The Master's remove road, handed to the floor page through the Application edge.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
internal sealed class HostTillRemoval : ITillRemoval
{
    private readonly ApplicationHost host;

    public HostTillRemoval(ApplicationHost host)
    {
        this.host = host;
    }

    public Task<TillRemovalOutcome> RemoveAsync(Guid deviceUid, string reason, bool evenIfItStillHoldsWork = false,
        CancellationToken cancellationToken = default)
    {
        // evenIfItStillHoldsWork defaults to false, so a caller must opt in to removing a till
        // that still holds work.
        return host.RemoveTillAsync(deviceUid, reason, evenIfItStillHoldsWork, cancellationToken);
    }
}
