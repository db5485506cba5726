/*
 * Names which way a LAN sync firewall rule applies: inbound or outbound.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

[EditionFeature(Feature.LanSync)]
public enum FirewallRuleDirection
{
    Inbound = 1,
    Outbound = 2,
}
