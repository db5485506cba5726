using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalroVia.Application.Network;

/// <summary>
/// Certificate rules that make a device identity verify as this branch. Kept beside the wire policy rather
/// than in Infrastructure so the rule the channel relies on stays in the portable core.
/// </summary>
public static class BranchAuthorityPolicy
{
    public const int AuthorityValidityYears = 10;
    public const int DeviceValidityYears = 5;
    public const int SerialLength = 16;

    /// <summary>
    /// Absorbs clock scatter between devices: certificates start this far before the moment of issue, so a
    /// device whose clock runs behind still accepts them.
    /// </summary>
    public static readonly TimeSpan Backdating = TimeSpan.FromHours(1);

    private const string Organisation = "Brarivan Systems";
    private const string AuthorityCommonName = "TalroVia Branch Authority";
    private const string ServerAuthenticationOid = "1.3.6.1.5.5.7.3.1";
    private const string ClientAuthenticationOid = "1.3.6.1.5.5.7.3.2";

    /// <summary>
    /// Branch UID carried in OU as 32 lowercase hex digits.
    /// </summary>
    public static string AuthoritySubject(Guid branchUid)
    {
        // The N format gives 32 hex digits with no braces or dashes, so the OU value holds no
        // characters that need escaping in a distinguished name.
        return string.Create(CultureInfo.InvariantCulture, $"CN={AuthorityCommonName}, OU={branchUid:N}, O={Organisation}");
    }

    /// <summary>
    /// Device UID in CN and branch UID in OU, both as 32-hex with no separators.
    /// </summary>
    public static string DeviceSubject(Guid deviceUid, Guid branchUid)
    {
        return string.Create(CultureInfo.InvariantCulture, $"CN={deviceUid:N}, OU={branchUid:N}, O={Organisation}");
    }

    /// <summary>
    /// Whether the key's public half is the public key of the authority certificate.
    /// </summary>
    public static bool KeySignedAuthority(ECDsa? key, X509Certificate2 authority)
    {
        ArgumentNullException.ThrowIfNull(authority);

        // Comparing the encoded SubjectPublicKeyInfo bytes also compares the curve parameters, not
        // only the point; a null key is a plain false.
        return key is not null
            && key.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(authority.PublicKey.ExportSubjectPublicKeyInfo());
    }

    /// <summary>
    /// 16 cryptographic bytes with the RFC 5280 ASN.1 positive-INTEGER bits enforced. The high bit cleared
    /// avoids encoding prepends; forcing the low bit avoids an accidental all-zero serial.
    /// </summary>
    public static byte[] NewSerial()
    {
        var serial = RandomNumberGenerator.GetBytes(SerialLength);
        // Clearing the top bit keeps the DER INTEGER positive, so no leading zero byte is added
        // and the encoded serial stays at 16 bytes.
        serial[0] &= 0x7F;
        // Setting the low bit of the first byte makes that byte nonzero, so the serial is never
        // zero and never has a leading zero byte.
        serial[0] |= 0x01;
        return serial;
    }

    public static X509Certificate2 CreateAuthority(ECDsa key, Guid branchUid, DateTimeOffset issuedAt)
    {
        ArgumentNullException.ThrowIfNull(key);

        var request = new CertificateRequest(
            new X500DistinguishedName(AuthoritySubject(branchUid)),
            key,
            HashAlgorithmName.SHA256);
        // CA with path length 0: the authority may sign device certificates, but nothing it signs
        // can act as a CA.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.CrlSign | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        // With a one-hour backdate, an authority issued at 12:00 is valid from 11:00 until the
        // same time ten years on.
        return request.CreateSelfSigned(issuedAt - Backdating, issuedAt.AddYears(AuthorityValidityYears));
    }

    /// <param name="authorityNotAfter">
    /// The device certificate never outlives its authority: its end of validity is capped at this value.
    /// </param>
    public static X509Certificate2 IssueDevice(
        X509Certificate2 authority,
        ReadOnlySpan<byte> devicePublicKey,
        Guid deviceUid,
        Guid branchUid,
        DateTimeOffset issuedAt,
        DateTimeOffset authorityNotAfter,
        ReadOnlySpan<byte> serial)
    {
        ArgumentNullException.ThrowIfNull(authority);

        using var ecdsa = ECDsa.Create();
        // Only the public half is imported; it must be a SubjectPublicKeyInfo for an EC key,
        // otherwise the import throws.
        ecdsa.ImportSubjectPublicKeyInfo(devicePublicKey, out _);

        var request = new CertificateRequest(
            new X500DistinguishedName(DeviceSubject(deviceUid, branchUid)),
            new PublicKey(ecdsa),
            HashAlgorithmName.SHA256);
        // The end-entity constraint is marked critical, so a device certificate can never be used
        // to sign further certificates.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // Both server and client auth, so either end of a device-to-device channel can present the
        // same certificate.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new(ServerAuthenticationOid), new(ClientAuthenticationOid) },
            true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        var notBefore = issuedAt - Backdating;
        var notAfter = issuedAt.AddYears(DeviceValidityYears);
        // For example, a device issued two years before its authority expires is valid for two
        // years, not five.
        if (notAfter > authorityNotAfter)
        {
            notAfter = authorityNotAfter;
        }

        return request.Create(authority, notBefore, notAfter, serial);
    }
}
