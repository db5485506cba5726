using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// How another computer's edition says it relates to the branch we are reading.
///
/// Weakness, never authority: nothing acts on this, and the manual update still
/// applies only from signed code delivered to this computer.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PeerVersionStanding
{
    /// <summary>
    /// We cannot say: their edition is present but unreadable, so it is unknown
    /// rather than built from an older edition.
    /// </summary>
    Unknown = 1,

    /// <summary>
    /// Present on a computer that does not adopt a version of the application
    /// at all, so there is nothing to compare it with.
    /// </summary>
    NotComparable,

    /// <summary>
    /// Advisory only: nothing acts on these comparisons, and updates still come only from signed
    /// code delivered to this computer.
    /// </summary>
    Same,

    /// <summary>
    /// This computer's edition is ahead of the peer's.
    /// </summary>
    Behind,

    /// <summary>
    /// The peer's edition is ahead of this computer's, which does not make it an update source.
    /// </summary>
    Ahead,
}
