using System.Security.Cryptography;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// One record's envelope, shared by every place the record is kept: a tag, then the
/// record, then what the device key says about it where the machine protects that key.
/// The record's own meaning is not here, and neither is the place.
/// </summary>
[EditionFeature(Feature.Licensing)]
public static class LicenceMemoryEnvelope
{
    /// <summary>The purpose the device key signs the record under.</summary>
    public const string Purpose = "talrovia/v1/licence-memory";

    /// <summary>
    /// The first byte says whether a tag follows.
    /// </summary>
    private const byte Tagged = 1;
    private const byte Untagged = 0;
    private const int TagSize = 32;

    public static byte[] Seal(
        ReadOnlySpan<byte> body, 
        IDeviceKeyring keyring)
    {
        ArgumentNullException.ThrowIfNull(keyring);
        
        if (keyring.Protection == DeviceKeyProtection.None)
        {
            // The untagged layout is the marker byte, then the body, with nothing after it.
            var wrapped = new byte[1 + body.Length];
            wrapped[0] = Untagged;
            body.CopyTo(wrapped.AsSpan(1));
            return wrapped;
        }

        // The tagged layout is the marker byte, then the body, then a 32-byte tag. A 10-byte body
        // seals to 43 bytes.
        var sealed_ = new byte[1 + body.Length + TagSize];
        sealed_[0] = Tagged;
        body.CopyTo(sealed_.AsSpan(1));
        // The tag covers the body only, under the fixed purpose, so a tag made for another purpose
        // does not match.
        keyring.Mac(Purpose, body, sealed_.AsSpan(1 + body.Length));
        return sealed_;
    }

    public static LicenceMemoryCopyAnswer Open(
        ReadOnlySpan<byte> stored, 
        IDeviceKeyring keyring)
    {
        ArgumentNullException.ThrowIfNull(keyring);
        
        var machineProtectsKey = keyring.Protection !=
            DeviceKeyProtection.None;

        // A record needs its marker and at least one body byte, so an empty body never opens as
        // intact.
        if (stored.Length < 2)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Unreadable, 
                null);
        }

        // An unsigned record is from a machine with no account to protect a key with;
        // an unsigned record where a key exists is not from that machine.
        if (stored[0] == Untagged && !machineProtectsKey)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Readable, 
                stored[1..].ToArray());
        }

        // A tagged record on a machine with no protected key, an unknown marker, or a record with
        // no room for a body are all forged.
        if (stored[0] != Tagged || !machineProtectsKey || 
            stored.Length <= 1 + TagSize)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Unreadable, 
                null);
        }

        // The body is everything between the marker and the trailing tag.
        var body = stored[1..(stored.Length - TagSize)];
        
        Span<byte> expected 
            = stackalloc byte[TagSize];
        
        try
        {
            // A key that cannot be used right now makes the record forged, not an error.
            keyring.Mac(Purpose, body, expected);
        }
        catch (InvalidOperationException)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Unreadable, 
                null);
        }

        // The comparison takes the same time wherever the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(
            expected, 
            stored[^TagSize..]))
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Unreadable, 
                null);
        }

        return new LicenceMemoryCopyAnswer(
            LicenceMemoryCopyStatus.Readable, 
            body.ToArray());
    }
}
