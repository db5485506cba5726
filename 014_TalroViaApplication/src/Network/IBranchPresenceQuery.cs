using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The presence the header reads on every render, for which it must stay local:
/// listening for peers must never be what makes the header slow.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IBranchPresenceQuery
{
    /// <summary>
    /// Synchronous on purpose: the header calls this on every render, so it must answer from what
    /// is already held locally.
    /// </summary>
    BranchPresence Read();
}
