using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What the master PC decided about one claim: granted, or refused.
///
/// Deliberately refused rather than silently ignored, because a silent door is
/// indistinguishable from a door that is not open at all, and the typed code is
/// not meant to be enumerable: a refusal may name every reason except the right
/// code for the moment.
///
/// There is no verdict for a short PIN because nothing here checks one. That
/// would be a refusal belonging to somebody else's guard, and making one up
/// here would offer a path the application never reaches.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PairingVerdict
{
    /// <summary>
    /// A refusal may name any reason except which code would be right, so codes cannot be guessed
    /// by trying.
    /// </summary>
    Granted = 1,
    /// <summary>
    /// Says the code was wrong without saying what the right one is.
    /// </summary>
    RefusedCodeWrong,
    RefusedExpired,
    RefusedTooManyAttempts,
    RefusedNotOffered,
    RefusedAlreadyPaired,
    /// <summary>
    /// Refused because the master PC is not licensed, not because of anything about the claim.
    /// </summary>
    RefusedMasterUnlicensed,
}
