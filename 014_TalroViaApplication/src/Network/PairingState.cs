using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The window's position as this computer sees it. "Seen it" because the clock
/// lives on the computer that made the offer, not on the laptop holding the
/// code, and the two are not the same computer in this feature.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PairingState
{
    /// <summary>
    /// Reflects how this computer sees the window; the clock that decides expiry lives on the
    /// computer that made the offer.
    /// </summary>
    Offered = 1,
    Claimed,
    Expired,
    Closed,
}
