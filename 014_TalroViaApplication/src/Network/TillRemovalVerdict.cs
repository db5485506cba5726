using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

[EditionFeature(Feature.LanSync)]
public enum TillRemovalVerdict
{
    /// <summary>
    /// Removal carries a reason and refuses this computer and tills still holding work unless
    /// forced.
    /// </summary>
    Removed = 1,

    /// <summary>Tapped twice. Nothing was there to remove.</summary>
    AlreadyRemoved,

    /// <summary>
    /// No such device is known, as opposed to one already removed.
    /// </summary>
    NotFound,

    /// <summary>
    /// Naming the master PC (this computer), which is refused rather than left open.
    /// </summary>
    RefusedThisComputer,

    /// <summary>
    /// The caller lacks the standing to remove a till.
    /// </summary>
    NotAllowed,

    /// <summary>
    /// The removal was attempted and did not complete.
    /// </summary>
    Failed,

    /// <summary>
    /// Has held unfinished work before, and removing it now would throw away
    /// what it captured offline. See <see cref="ITillRemoval.RemoveAsync"/>.
    /// </summary>
    RefusedStillHolding,
}
