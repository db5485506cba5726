using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What a firewall rule does with a matching connection. We write
/// <see cref="Allow"/>. <see cref="Block"/> is here because a rule that merely
/// fails to allow is invisible, and a working LAN can look exactly the same from
/// the outside.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum FirewallRuleAction
{
    /// <summary>
    /// Block is zero, so an unset or default value of this enum reads as Block, never as Allow.
    /// </summary>
    Block = 0,
    /// <summary>
    /// The only action our own rules are written with.
    /// </summary>
    Allow = 1,
}
