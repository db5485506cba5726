using TalroVia.Adapters.Lan;
using TalroVia.Application.Network;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;
using TalroVia.Sync;

namespace TalroVia.Composition;

/// <summary>
/// Routes a held-order arbitration request to the right place:
/// runs the service against the local registry when this is the Master, or asks the Master when it is not.
/// </summary>
/// <remarks>
/// The branch role is read <b>on every claim, not once at construction</b>, because the role can change while the
/// application runs.
/// </remarks>
[EditionFeature(Feature.ReplicationTransport)]
internal sealed partial class HostHeldOrderArbitration : IHeldOrderArbiter
{
    private readonly ApplicationHost host;

    public HostHeldOrderArbitration(ApplicationHost host)
    {
        this.host = host;
    }

    public async Task<ClaimOutcome> ClaimAsync(ClaimRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The role is read per claim, so a node promoted or demoted while running routes its next
        // claim correctly.
        BranchRole role = await host.BranchRole.CurrentAsync(cancellationToken).ConfigureAwait(false);
        if (role == BranchRole.Coordinator)
        {
            // The Master answers from its own registry.
            var local = new HeldOrderClaimService(host.ClaimRegistry, AlwaysReachable.Instance);
            // A new service per claim over the shared registry; reachability is fixed to true
            // because the registry is in this process.
            return local.Claim(request);
        }

        // Built per claim so reachability reflects the host as it is now, not when this arbiter
        // was made.
        var coordinator = new ProvenCoordinator(host);
        // Not the Master: claims go to the coordinator over the peer connection.
        var service = new HeldOrderClaimService(
            new PeerClaimRegistry(host.ConnectToCoordinatorAsync),
            coordinator);
        return service.Claim(request);
    }

    /// <summary>
    /// Used when this node is the Master: its own registry is always reachable.
    /// </summary>
    private sealed class AlwaysReachable : ICoordinatorReachability
    {
        public bool IsReachable => true;

        /// <summary>
        /// Stateless, so one shared instance serves every Master-side claim.
        /// </summary>
        public static readonly AlwaysReachable Instance = new();
    }

    /// <summary>
    /// The till's view of whether the coordinator can be reached.
    /// </summary>
    private sealed partial class ProvenCoordinator : ICoordinatorReachability
    {
        private readonly ApplicationHost host;

        public ProvenCoordinator(ApplicationHost host) { this.host = host; }

        /// <summary>Reachable once a coordinator has proved itself to this till.</summary>
        public bool IsReachable => host.ProvenCoordinatorUid is not null;
    }
}
