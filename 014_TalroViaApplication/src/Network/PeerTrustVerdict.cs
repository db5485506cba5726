using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// What this computer decides about an identity it has been shown.
///
/// A vocabulary of its own rather than reuse of the licensing or updates ones,
/// because the two jobs say opposite things: updates reports a bad connection
/// as a best-effort failure while licensing treats clock skew as unlocked,
/// whereas a peer the operator pointed at has no sensible recovery from either.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PeerTrustVerdict
{
    /// <summary>
    /// The only value that admits a peer; every Refused value keeps it out.
    /// </summary>
    Trusted = 1,

    /// <summary>Offered an identity, but did not complete the handshake.</summary>
    RefusedNoCertificate,

    /// <summary>The chain did not end at our root, or was otherwise unacceptable.</summary>
    RefusedChain,

    /// <summary>Admitted, then revoked: proven by a check with a reason.</summary>
    RefusedRevoked,

    /// <summary>
    /// This computer, or whoever asked it, is not supposed to be joined to
    /// that computer: a different branch, or one of the device's own flat
    /// credentials shown in the place of an identity.
    /// </summary>
    RefusedWrongBranch,

    /// <summary>
    /// The identity's subject could not be read as one we expect.
    /// </summary>
    RefusedMalformedSubject,
}
