/*
 * Converts licence claims to a versioned big-endian binary form, appends a 64-byte ECDSA
 * signature, and parses that form back while keeping the exact received signed bytes, so
 * verification runs over what arrived rather than over a re-encoding. EncodeSignedBytes writes a
 * 12-byte header (magic, schema, algorithm, wire key id) and then the claim body. Encode appends
 * the signature, and Decode splits off the last 64 bytes and walks the rest with the private
 * Reader cursor. Schemas 2 and 3 only append fields, and schema 3 claims pass the same canonical
 * check on both encode and decode.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Domain.Licensing;

/// <summary>Versioned binary signing form and opaque token wrapper. v3 appends a canonical edition/subscription body
/// after the existing claim fields and so preserves the exact v1/v2 signed-byte layout.</summary>
public static class LicenceTokenCodec
{
    public const ushort SchemaVersion = 1;
    public const ushort LatestSchemaVersion = 3;
    /// <summary>
    /// The subscription count is written as one byte, so this cap also keeps the cast in range.
    /// </summary>
    public const int MaximumSubscriptions = 16;
    public const ushort AlgorithmId = 1;
    public const int SignatureBytes = 64;
    public static ReadOnlySpan<byte> Magic => "SLYT"u8;

    /// <summary>Canonical unsigned bytes. Integers/flags are big-endian; strings are UTF-8; trailing bytes are rejected.</summary>
    public static byte[] EncodeSignedBytes(LicenceTokenClaims claims)
    {
        ArgumentNullException.ThrowIfNull(claims);
        using MemoryStream signedBody = new();
        // This field order is the wire order and must match Decode's read order exactly; any
        // reordering changes the signed bytes and breaks every existing signature.
        WriteGuid(signedBody, claims.TokenId); WriteUInt64(signedBody, UnixMilliseconds(claims.IssuedAt));
        WriteUInt32(signedBody, claims.RevocationEpoch); WriteGuid(signedBody, claims.BusinessId); WriteUtf8(signedBody, claims.BusinessName);
        WriteGuid(signedBody, claims.TenantId); WriteGuid(signedBody, claims.DeviceId);
        // The binding is written raw with no length prefix, so it must be exactly 32 bytes for
        // Decode's fixed 32-byte read to line up.
        if (claims.DeviceBinding is not { Length: 32 }) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
        signedBody.Write(claims.DeviceBinding); if (!Enum.IsDefined(claims.Tier)) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
        signedBody.WriteByte((byte)claims.Tier); WriteUInt16(signedBody, claims.Seats);
        // Bit 0 is sync and bit 1 is FbrDi; both true gives 3, the largest flags value Decode
        // accepts.
        WriteUInt32(signedBody, (claims.SyncEnabled ? 1U : 0U) | (claims.FbrDiEnabled ? 2U : 0U));
        // A missing expiry is written as 0 and Decode maps 0 back to null, so an expiry exactly at
        // the Unix epoch reads back as null.
        WriteUInt64(signedBody, claims.SubscriptionExpiry.HasValue ? UnixMilliseconds(claims.SubscriptionExpiry.Value) : 0);
        // A null grace period uses uint.MaxValue as its marker, so a real grace of uint.MaxValue
        // days also reads back as null.
        WriteUInt32(signedBody, claims.GracePeriodDays ?? uint.MaxValue); WriteUInt64(signedBody, UnixMilliseconds(claims.NotBefore));
        // The country must be two letters A to Z, written as 2 ASCII bytes without a length
        // prefix.
        WriteUInt64(signedBody, UnixMilliseconds(claims.HardExpiry)); if (claims.Country is not { Length: 2 } || claims.Country.Any(c => c is < 'A' or > 'Z')) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
        signedBody.Write(Encoding.ASCII.GetBytes(claims.Country)); WriteUtf8(signedBody, claims.PolicyId);
        if (claims.SchemaVersion is < 1 or > 3) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
        if (claims.SchemaVersion >= 2)
        {
            // Empty support strings are allowed and become a zero-length prefix; only null is
            // rejected.
            if (claims.Kind is not { } kind || !Enum.IsDefined(kind) || claims.SupportPhone is null || claims.SupportWhatsApp is null) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
            signedBody.WriteByte((byte)kind); WriteUtf8(signedBody, claims.SupportPhone); WriteUtf8(signedBody, claims.SupportWhatsApp);
        }
        if (claims.SchemaVersion >= 3)
        {
            if (!IsCanonicalV3(claims)) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
            IReadOnlyList<SubscriptionClaim> subscriptions = claims.Subscriptions ?? [];
            // IsCanonicalV3 has already capped the count at 16, so the byte cast cannot truncate.
            signedBody.WriteByte(claims.EditionCode!.Value); signedBody.WriteByte((byte)subscriptions.Count);
            // Each subscription takes 12 bytes: a 2-byte code, 8-byte paid-until milliseconds and
            // 2-byte grace days.
            foreach (SubscriptionClaim subscription in subscriptions) { WriteUInt16(signedBody, subscription.Code); WriteUInt64(signedBody, UnixMilliseconds(subscription.PaidUntil)); WriteUInt16(signedBody, subscription.GraceDays); }
        }

        using MemoryStream stream = new();
        // The header is inside the signed region, so a changed schema or key id also invalidates
        // the signature.
        stream.Write(Magic); WriteUInt16(stream, claims.SchemaVersion); WriteUInt16(stream, AlgorithmId); WriteUInt32(stream, WireKeyId(claims.KeyId));
        signedBody.Position = 0; signedBody.CopyTo(stream);
        return stream.ToArray();
    }

    /// <summary>Final opaque bytes: canonical claims followed by a 64-byte raw P-256 ECDSA signature.</summary>
    public static byte[] Encode(LicenceTokenClaims claims, ReadOnlySpan<byte> signature)
    {
        // 64 bytes is the raw r and s of P-256, 32 bytes each.
        if (signature.Length != SignatureBytes) throw new LicenceTokenCodecException(LicenceTokenDecodeError.InvalidClaim);
        byte[] signedBytes = EncodeSignedBytes(claims);
        // With no length field, Decode locates the signature purely as the last 64 bytes.
        byte[] token = new byte[signedBytes.Length + signature.Length];
        signedBytes.CopyTo(token, 0);
        signature.CopyTo(token.AsSpan(signedBytes.Length));
        return token;
    }

    /// <summary>Parse a token without trusting it: the original signed bytes are retained for verification.</summary>
    public static DecodedLicenceToken Decode(ReadOnlySpan<byte> token)
    {
        // 4 magic + 2 schema + 2 algorithm + 4 key id + 64 signature = 76 bytes minimum; body
        // fields are bounds-checked later by Reader.
        if (token.Length < Magic.Length + 2 + 2 + 4 + SignatureBytes) throw Failure(LicenceTokenDecodeError.Malformed);
        // The signed region is copied as received so VerifySignature checks exactly these bytes.
        byte[] signed = token[..^SignatureBytes].ToArray();
        byte[] signature = token[^SignatureBytes..].ToArray();
        Reader r = new(signed);
        if (!r.Bytes(4).AsSpan().SequenceEqual(Magic)) throw Failure(LicenceTokenDecodeError.Malformed);
        ushort schema = r.UInt16();
        // An out-of-range schema is reported as UnsupportedVersion rather than Malformed, which
        // callers can tell apart.
        if (schema is < 1 or > 3) throw Failure(LicenceTokenDecodeError.UnsupportedVersion);
        if (r.UInt16() != AlgorithmId) throw Failure(LicenceTokenDecodeError.UnsupportedAlgorithm);
        // Any value other than the reserved one becomes "p256-" plus 8 lowercase hex digits, e.g.
        // 42 gives "p256-0000002a".
        string keyId = KeyIdFromWire(r.UInt32());
        // UInt64AsLong uses a checked cast, so a value above long.MaxValue throws
        // OverflowException rather than a codec exception.
        Guid tokenId = r.Guid(); DateTimeOffset issuedAt = DateTimeOffset.FromUnixTimeMilliseconds(r.UInt64AsLong()); uint epoch = r.UInt32();
        Guid businessId = r.Guid(); string businessName = r.Utf8(); Guid tenantId = r.Guid(); Guid deviceId = r.Guid(); byte[] binding = r.Bytes(32);
        var tier = (LicenceTier)r.Byte(); if (!Enum.IsDefined(tier)) throw Failure(LicenceTokenDecodeError.Malformed);
        // Any bit beyond the two known flags makes the value exceed 3 and is rejected.
        ushort seats = r.UInt16(); uint flags = r.UInt32(); if (flags > 3) throw Failure(LicenceTokenDecodeError.Malformed);
        DateTimeOffset? subscription = ReadOptionalDate(r.UInt64()); uint? grace = ReadOptionalDays(r.UInt32());
        DateTimeOffset notBefore = DateTimeOffset.FromUnixTimeMilliseconds(r.UInt64AsLong());
        DateTimeOffset hardExpiry = DateTimeOffset.FromUnixTimeMilliseconds(r.UInt64AsLong());
        string country = r.Ascii(2); if (country.Any(c => c < 'A' || c > 'Z')) throw Failure(LicenceTokenDecodeError.Malformed);
        string policyId = r.Utf8();
        LicenceKind? kind = null; string? supportPhone = null; string? supportWhatsApp = null;
        if (schema >= 2) { kind = (LicenceKind)r.Byte(); if (!Enum.IsDefined(kind.Value)) throw Failure(LicenceTokenDecodeError.Malformed); supportPhone = r.Utf8(); supportWhatsApp = r.Utf8(); }
        byte? editionCode = null; IReadOnlyList<SubscriptionClaim>? subscriptions = null;
        if (schema >= 3)
        {
            // Edition 0 is rejected here, matching IsCanonicalV3.
            editionCode = r.Byte(); if (editionCode == 0) throw Failure(LicenceTokenDecodeError.Malformed);
            // The count is checked before the array is allocated, so at most 16 entries are ever
            // read.
            int count = r.Byte(); if (count > MaximumSubscriptions) throw Failure(LicenceTokenDecodeError.Malformed);
            SubscriptionClaim[] values = new SubscriptionClaim[count];
            for (int i = 0; i < count; i++)
            {
                ushort code = r.UInt16(); ulong paidUntil = r.UInt64(); ushort grace2 = r.UInt16();
                if (code == 0 || paidUntil == 0) throw Failure(LicenceTokenDecodeError.Malformed);
                values[i] = new(code, DateTimeOffset.FromUnixTimeMilliseconds(checked((long)paidUntil)), grace2);
            }
            subscriptions = values;
        }
        LicenceTokenClaims claims = new(tokenId, issuedAt, epoch, businessId, businessName, tenantId, deviceId, binding, tier, seats,
            (flags & 1) != 0, (flags & 2) != 0, subscription, grace, notBefore, hardExpiry, country, policyId, keyId, schema, kind, supportPhone, supportWhatsApp, editionCode, subscriptions);
        // Re-running the encode-side canonical check means Decode accepts no v3 token that Encode
        // would refuse, including unordered or duplicate subscription codes.
        if (schema >= 3 && !IsCanonicalV3(claims)) throw Failure(LicenceTokenDecodeError.Malformed);
        // Leftover bytes before the signature are rejected, so each claim set has exactly one
        // accepted byte form.
        if (r.Remaining != 0) throw Failure(LicenceTokenDecodeError.Malformed);
        return new(claims, signature, signed, token.ToArray());
    }

    /// <summary>Verifies the signed bytes of a decoded token with a trust-anchor public key.</summary>
    public static bool VerifySignature(DecodedLicenceToken token, ECParameters publicParameters)
    {
        ArgumentNullException.ThrowIfNull(token);
        using ECDsa ecdsa = ECDsa.Create(publicParameters);
        // SHA-256 over the signed bytes with raw r||s format matches the 64-byte signature layout.
        return ecdsa.VerifyData(token.SignedBytes, token.Signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// <summary>
    /// Canonical v3 requires a sync-disabled single-seat tier with no flags, a nonzero edition, and
    /// subscriptions strictly ascending by code with positive paid-until.
    /// </summary>
    private static bool IsCanonicalV3(LicenceTokenClaims claims)
    {
        if (claims.Tier != LicenceTier.SyncDisabled || claims.SyncEnabled || claims.FbrDiEnabled || claims.Seats != 1) return false;
        if (claims.EditionCode is not (byte and not 0)) return false;
        // A Trial needs an expiry and no grace, a Paid needs neither, and any other kind fails;
        // e.g. a Paid with an expiry set is not canonical.
        bool qualifierMatches = claims.Kind switch { LicenceKind.Trial => claims.SubscriptionExpiry is not null && claims.GracePeriodDays is null, LicenceKind.Paid => claims.SubscriptionExpiry is null && claims.GracePeriodDays is null, _ => false };
        if (!qualifierMatches) return false;
        IReadOnlyList<SubscriptionClaim> subscriptions = claims.Subscriptions ?? [];
        if (subscriptions.Count > MaximumSubscriptions) return false;
        // Starting at 0 forces the first code to be at least 1; codes 3,5,9 pass while 3,3 or 5,3
        // fail.
        int previous = 0;
        foreach (SubscriptionClaim subscription in subscriptions)
        {
            if (subscription.Code <= previous || subscription.PaidUntil.ToUnixTimeMilliseconds() <= 0) return false;
            previous = subscription.Code;
        }
        return true;
    }

    private static DateTimeOffset? ReadOptionalDate(ulong value) => value == 0 ? null : DateTimeOffset.FromUnixTimeMilliseconds(checked((long)value));
    private static uint? ReadOptionalDays(uint value) => value == uint.MaxValue ? null : value;
    private static LicenceTokenCodecException Failure(LicenceTokenDecodeError error) => new(error);
    /// <summary>
    /// The value is converted to UTC first; a date before 1970 has negative milliseconds and the
    /// checked cast throws OverflowException.
    /// </summary>
    private static ulong UnixMilliseconds(DateTimeOffset value) => checked((ulong)value.ToUniversalTime().ToUnixTimeMilliseconds());

    /// <summary>
    /// Test key ids map to one reserved value; others must be "p256-" plus hex that fits a uint, so
    /// "p256-2A" encodes as 42 and decodes as "p256-0000002a".
    /// </summary>
    private static uint WireKeyId(string keyId)
    {
        if (keyId.Equals("p256-test-only", StringComparison.Ordinal) || keyId.StartsWith("p256-test", StringComparison.OrdinalIgnoreCase)) return 0x54534F54;
        if (keyId.StartsWith("p256-", StringComparison.OrdinalIgnoreCase) && uint.TryParse(keyId[5..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint value)) return value;
        throw Failure(LicenceTokenDecodeError.InvalidClaim);
    }
    private static string KeyIdFromWire(uint value) => value == 0x54534F54 ? "p256-test-only" : $"p256-{value:x8}";

    private static void WriteUInt16(Stream stream, ushort value) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(b, value); stream.Write(b); }
    private static void WriteUInt32(Stream stream, uint value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(b, value); stream.Write(b); }
    private static void WriteUInt64(Stream stream, ulong value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteUInt64BigEndian(b, value); stream.Write(b); }
    private static void WriteGuid(Stream stream, Guid value) => stream.Write(GuidToNetworkBytes(value));
    /// <summary>
    /// Strings carry a 2-byte big-endian length prefix, so anything over 65535 UTF-8 bytes is
    /// rejected.
    /// </summary>
    private static void WriteUtf8(Stream stream, string value)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(value); if (bytes.Length > ushort.MaxValue) throw Failure(LicenceTokenDecodeError.InvalidClaim);
        WriteUInt16(stream, (ushort)bytes.Length); stream.Write(bytes);
    }

    /// <summary>
    /// ToByteArray stores the first three GUID fields little-endian; swapping them gives the
    /// big-endian order of the textual GUID, and GuidFromNetworkBytes undoes the same swaps.
    /// </summary>
    private static byte[] GuidToNetworkBytes(Guid value)
    {
        byte[] b = value.ToByteArray();
        (b[0], b[3]) = (b[3], b[0]); (b[1], b[2]) = (b[2], b[1]); (b[4], b[5]) = (b[5], b[4]); (b[6], b[7]) = (b[7], b[6]);
        return b;
    }
    private static Guid GuidFromNetworkBytes(ReadOnlySpan<byte> bytes)
    {
        byte[] b = bytes.ToArray();
        (b[0], b[3]) = (b[3], b[0]); (b[1], b[2]) = (b[2], b[1]); (b[4], b[5]) = (b[5], b[4]); (b[6], b[7]) = (b[7], b[6]);
        return new Guid(b);
    }

    /// <summary>
    /// Reader is a forward-only cursor where each read advances the offset; a read past the end
    /// throws Malformed, not an index exception.
    /// </summary>
    private sealed class Reader(byte[] bytes)
    {
        private readonly byte[] _bytes = bytes; private int _offset;
        public int Remaining => _bytes.Length - _offset;
        public byte Byte() => Bytes(1)[0];
        public ushort UInt16() => BinaryPrimitives.ReadUInt16BigEndian(Bytes(2));
        public uint UInt32() => BinaryPrimitives.ReadUInt32BigEndian(Bytes(4));
        public ulong UInt64() => BinaryPrimitives.ReadUInt64BigEndian(Bytes(8));
        public long UInt64AsLong() => checked((long)UInt64());
        public Guid Guid() => GuidFromNetworkBytes(Bytes(16));
        public byte[] Bytes(int count) { if (count < 0 || _offset + count > _bytes.Length) throw Failure(LicenceTokenDecodeError.Malformed); byte[] result = _bytes.AsSpan(_offset, count).ToArray(); _offset += count; return result; }
        public string Utf8()
        {
            ushort count = UInt16();
            // The decoder is created with error throwing on, so invalid UTF-8 is reported as
            // Malformed instead of being replaced.
            try { return new UTF8Encoding(false, true).GetString(Bytes(count)); }
            catch (DecoderFallbackException) { throw Failure(LicenceTokenDecodeError.Malformed); }
        }
        /// <summary>
        /// Only printable ASCII 32 to 126 is accepted; Decode then narrows the country to A to Z.
        /// </summary>
        public string Ascii(int count) { byte[] value = Bytes(count); if (value.Any(b => b is < 32 or > 126)) throw Failure(LicenceTokenDecodeError.Malformed); return Encoding.ASCII.GetString(value); }
    }
}
