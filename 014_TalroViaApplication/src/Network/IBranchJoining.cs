/*
 * Declares joining an unpaired peer's branch using the code the operator typed.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

[EditionFeature(Feature.LanSync)]
public interface IBranchJoining
{
    Task<BranchJoinOutcome> JoinAsync(UnpairedPeer peer, string typedCode, CancellationToken cancellationToken = default);
}
