using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Runs a command, once, on the authority of one person at this computer.
///
/// It takes the arguments the command would be given, as a list, and hands
/// them over as a list, so that nothing in between has to write them as a
/// single line and thereby decide how to quote a firewall rule's name. Those
/// names have a space in them.
///
/// It is an interface so that the part that decides meaning is tested against a
/// runner that returns what a real computer would return, because a real
/// computer would be asked at that point and might say anything.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IElevatedFirewallCommandRunner
{
    /// <summary>
    /// The arguments stay a list all the way to the process, because rule names contain a space and
    /// joining them into one line would force a quoting decision. The verdict reports what the
    /// computer answered.
    /// </summary>
    Task<ElevatedRunVerdict> RunAsync(IReadOnlyList<string> netshArguments, CancellationToken cancellationToken = default);
}
