using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Whether this computer has a firewall at all, and whether a given process
/// would be answered when another computer called it.
///
/// The second question is asked of the operating system rather than guessed at.
/// A rule matching by program watches the program path too, so software that can
/// re-identify itself can walk around our rule while a check that only reads the
/// rules would still go on calling it open. The operating system also weighs
/// connection security rules and network profiles, which no listing shows us.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IFirewallInspector
{
    /// <summary>
    /// Returns an inspection rather than throwing. A system we cannot reach to
    /// ask is reported as such, because the owner's problem is then finding out
    /// by hand rather than being told we do not know.
    /// </summary>
    FirewallInspection Read();
}
