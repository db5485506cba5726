using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// How this computer is reached on the branch's network, and what the screen
/// should say about it. The same two questions whether or not the operating
/// system's firewall is running, because what a user must do about a computer
/// that is unseen and one that is unreachable is different.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IFirewallReachabilityQuery
{
    /// <summary>
    /// Synchronous, so the screen can ask on render; the same report is returned whether or not the
    /// firewall is running.
    /// </summary>
    FirewallReachabilityReport Read();
}
