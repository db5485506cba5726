using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What this computer decides about what it is running, and then offering in.
///
/// Two questions, and they have different answers: whether it is Brarivan at all,
/// and whether its edition is one this needs. Both are decided by this
/// computer, never by what was heard, because what was heard is supplied by the
/// other computer and is therefore the thing under test.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PeerAdvertisementRefusal
{
    /// <summary>Speaks Brarivan, and its edition is one this screen accepts.</summary>
    None = 0,

    /// <summary>
    /// Named a different product. Treated as a hardware device rather than a
    /// peer claiming to be Brarivan.
    /// </summary>
    NotThisProduct,

    /// <summary>Speaks an older dialect than this part will take.</summary>
    PeerProtocolTooOld,

    /// <summary>Speaks a newer dialect than this computer can safely read.</summary>
    PeerProtocolTooNew,

    /// <summary>Claims to be a peer but carries no usable edition.</summary>
    Malformed,
}
