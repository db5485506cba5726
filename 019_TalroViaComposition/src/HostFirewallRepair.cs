using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// The firewall repair the Connection page runs, asked through <c>ApplicationHost</c>.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
internal sealed class HostFirewallRepair : IFirewallRepair
{
    private readonly ApplicationHost host;

    public HostFirewallRepair(ApplicationHost host)
    {
        this.host = host;
    }

    public Task<FirewallRepairOutcome> RepairAsync(CancellationToken cancellationToken = default)
    {
        // A pass-through; the outcome and any exception come straight from the host.
        return host.RepairFirewallAsync(cancellationToken);
    }
}
