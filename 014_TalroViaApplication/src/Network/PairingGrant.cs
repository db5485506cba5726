using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>Outcome of accepting a pairing.</summary>
[EditionFeature(Feature.LocalNetwork)]
public sealed record PairingGrant(
    Guid BranchUid,
    int Ordinal,
    byte[] AuthorityCertificate,
    byte[] DeviceCertificate,
    byte[]? PinSalt = null,
    IReadOnlyList<BranchReceiptKey>? ReceiptQrKeys = null,
    MasterLicenceRelay? MasterLicence = null);
