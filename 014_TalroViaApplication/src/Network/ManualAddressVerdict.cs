using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What asking a named computer for a licence came back as.
///
/// Its own vocabulary rather than reuse of <see cref="PairingVerdict"/>,
/// because one has no one who can act on it: a stranger who adverts the pairing
/// service and a computer that named no branch have nothing to say to us, and
/// giving them a refusal verdict would be the same as giving it to nobody.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum ManualAddressVerdict
{
    /// <summary>The computer answered with a readable licence.</summary>
    Found = 1,

    /// <summary>Was neither an address nor a name this machine can resolve.</summary>
    NotAnAddress,

    /// <summary>Named a computer whose address this machine cannot find.</summary>
    NameNotFound,

    /// <summary>Was found, but nothing answered on the pairing service.</summary>
    NothingAnswered,

    /// <summary>
    /// Answered, and belongs to a different shop. Named separately from
    /// <see cref="NotTheMasterPc"/> because the remedy is different: one is
    /// mistyping an address, and the other is pointing at a shop this computer
    /// is not in.
    /// </summary>
    AnotherShop,

    /// <summary>Answered with a readable licence, and it was not the master PC's.</summary>
    NotTheMasterPc,

    /// <summary>Already answers on the pairing port, so ours could not open.</summary>
    CannotListen,
}
