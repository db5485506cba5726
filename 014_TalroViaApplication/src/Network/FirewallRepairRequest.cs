using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Asks for an inbound firewall allowance for this machine. It carries only an intent: the
/// handler decides both approval and creation of the rule.
/// </summary>
[EditionFeature(Feature.PeerDiscovery)]
public sealed record FirewallRepairRequest;
