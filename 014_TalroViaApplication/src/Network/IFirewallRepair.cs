using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Adds, to a firewall that is running, rules that let this program be reached
/// from the branch. One engine, two callers: the screen that reports it, and
/// the first-run work that should be one prompt rather than two.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IFirewallRepair
{
    /// <summary>
    /// Used both by the screen and by first-run, so that first-run raises one elevation prompt
    /// rather than two.
    /// </summary>
    Task<FirewallRepairOutcome> RepairAsync(CancellationToken cancellationToken = default);
}
