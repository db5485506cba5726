using TalroVia.Application.Network;
using TalroVia.Core.Editions;

namespace TalroVia.Composition;

/// <summary>
/// Probes an address typed in by hand, asking the node it names for its answer.
/// </summary>
[EditionFeature(Feature.ReplicationTransport)]
internal sealed class HostManualAddressProbe : IManualAddressProbe
{
    private readonly ApplicationHost host;

    public HostManualAddressProbe(ApplicationHost host)
    {
        this.host = host;
    }

    public async Task<ManualAddressResult> ProbeAsync(string text, Guid? expectedBranch, CancellationToken cancellationToken = default)
    {
        // When the caller could not say which branch it expects, the branch this node currently belongs to is used.
        Guid? expected = expectedBranch ?? await host.CurrentBranchOrNullAsync(cancellationToken).ConfigureAwait(false);
        return await host.ProbeMasterAddressAsync(text, expected, cancellationToken).ConfigureAwait(false);
    }
}
