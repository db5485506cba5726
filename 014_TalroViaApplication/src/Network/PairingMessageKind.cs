using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// The message types the pairing protocol defines. Three, and deliberately no
/// acknowledgement: a lost message on the pairing port loses only discovery
/// speed, and pairing may resend or not send at all.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum PairingMessageKind
{
    /// <summary>
    /// There is no acknowledgement message, so a lost message only slows discovery, and senders may
    /// resend.
    /// </summary>
    Claim = 1,
    Grant,
    Refusal,
}
