using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The names we give our own firewall rules.
///
/// <para>
/// They are kept in one place because something else has to be able to remove
/// what something else added, and a rule never comes back, so a name that
/// drifted between us and whatever tidies up behind us would leave a hole the
/// program no longer knew it had punched.
/// </para>
///
/// <para>
/// One name per rule rather than one rule: adding a rule whose name is already
/// taken replaces it.
/// </para>
/// </summary>
[EditionFeature(Feature.LanSync)]
public static class LanFirewallRules
{
    /// <summary>
    /// Lets the master PC be seen at all — its UDP listener and its port
    /// reply.
    /// </summary>
    public const string DiscoveryRuleName = "TalroVia LAN discovery";

    /// <summary>
    /// Lets the master PC be reached at all — its TCP connection listener —
    /// so that bound, TLS-pinned work can arrive, and so that adding a till
    /// at the master's own kiosk can actually complete.
    /// </summary>
    public const string ChannelRuleName = "TalroVia LAN sync";
}
