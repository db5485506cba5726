using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What a sub PC decides about a held copy of the master PC's licence.
///
/// Two reads, and they must not be confused: the verdict reported at the moment
/// of pairing is a fact the master PC stated and this computer accepted; this
/// is the standing the copy holds now, from its own keys and its own clock.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum MasterLicenceVerdict
{
    /// <summary>
    /// The only verdict under which the held copy may be relied on; every other value is a reason
    /// to stop.
    /// </summary>
    Valid = 1,

    Missing,

    /// <summary>
    /// The signature does not check out at all, as opposed to being signed under another key.
    /// </summary>
    NotGenuine,

    /// <summary>Signed, but under a key other than the master PC's.</summary>
    NotTheMastersKey,

    OtherEdition,

    /// <summary>
    /// Signed correctly, but for a different shop than this one.
    /// </summary>
    OtherShop,

    /// <summary>
    /// Past the end of its window, as opposed to not yet begun.
    /// </summary>
    Lapsed,

    Revoked,

    /// <summary>A valid window not yet begun.</summary>
    NotInForce,
}
