using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What this computer is able to see is currently conflicting: more than one
/// computer under a single identity, more than one master PC, or a master PC
/// that is not joined somewhere.
///
/// Reported rather than acted on, and recomputed rather than remembered, because
/// the condition is something somebody saw and settled and set off again
/// minutes later.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface ISplitBrainReport
{
    /// <summary>
    /// Recomputed on every call and never stored, because the conflict can clear and come back
    /// within minutes; nothing here acts on it.
    /// </summary>
    IReadOnlyList<SplitBrainFinding> Current();
}
