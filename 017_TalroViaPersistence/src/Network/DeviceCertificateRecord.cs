using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Network;

/// <summary>
/// One row of <c>device_certificate</c>: the certificate a branch issued to a device, with its
/// revocation when there is one. The bytes are held as issued; nothing here checks them.
/// </summary>
[EditionFeature(Feature.LocalNetworking)]
public sealed class DeviceCertificateRecord
{
    public DeviceCertificateRecord(
        Guid deviceUid,
        Guid authorityUid,
        byte[] certificate,
        byte[] serial,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notAfterUtc,
        DateTimeOffset? revokedAtUtc,
        string revokedReason)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentNullException.ThrowIfNull(serial);
        DeviceUid = deviceUid;
        AuthorityUid = authorityUid;
        Certificate = certificate;
        Serial = serial;
        IssuedAtUtc = issuedAtUtc;
        NotAfterUtc = notAfterUtc;
        RevokedAtUtc = revokedAtUtc;
        RevokedReason = revokedReason ?? string.Empty;
    }

    /// <summary>The device the certificate was issued to.</summary>
    public Guid DeviceUid { get; }

    /// <summary>The branch authority that issued it.</summary>
    public Guid AuthorityUid { get; }

    /// <summary>The certificate as issued (DER).</summary>
    public byte[] Certificate { get; }

    /// <summary>The issuing authority's serial.</summary>
    public byte[] Serial { get; }

    /// <summary>When it was issued.</summary>
    public DateTimeOffset IssuedAtUtc { get; }

    /// <summary>When it stops being good.</summary>
    public DateTimeOffset NotAfterUtc { get; }

    /// <summary>When it was revoked, or <see langword="null"/> while it stands.</summary>
    public DateTimeOffset? RevokedAtUtc { get; }

    /// <summary>The operator's stated reason for the revocation; empty while it stands.</summary>
    public string RevokedReason { get; }

    /// <summary>Whether the certificate has been revoked.</summary>
    public bool IsRevoked => RevokedAtUtc is not null;
}
