using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
///   What a prospective device presents to the server to pair, with its
///   <see cref="PairingProtocol.Proof" /> of the pairing code.
/// </summary>
[EditionFeature(Feature.LocalNetwork)]
public sealed record PairingClaim(
    Guid BranchUid,
    Guid DeviceUid,
    string DeviceName,
    byte[] DevicePublicKey,
    byte[] Proof,
    bool RequestsMasterLicence = false);
