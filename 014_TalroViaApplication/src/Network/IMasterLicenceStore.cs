using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Where a sub PC keeps a held copy of the master PC's licence, so that losing
/// the master PC's own copy does not leave the branch with nothing to show.
///
/// The licence is the master PC's, not this computer's: a sub PC signs no
/// phone home, asks nothing of Brarivan's servers, and never reads a licence from
/// its own database, which holds a copy of the master PC's so that every
/// computer answers a question the same way; reading it from there would say
/// "this computer is licensed" to a computer that never chose to be.
/// </summary>
[EditionFeature(Feature.LanSync)]
public interface IMasterLicenceStore
{
    /// <summary>
    /// Reads only the held copy of the master PC's licence, never a licence from this computer's
    /// own database, which would report this computer as licensed in its own right.
    /// </summary>
    MasterLicenceHolding Read();

    /// <summary>
    /// Keeps the copy so the branch still has a licence to show if the master PC loses its own.
    /// </summary>
    void Save(HeldMasterLicence held);
}
