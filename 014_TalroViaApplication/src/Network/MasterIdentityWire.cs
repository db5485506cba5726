/*
 * Turns a master's identity reply into a versioned byte layout and back, along with a 16-byte
 * request that names a branch. Encode writes a version byte and a 16-byte uid. After that come
 * three presence-flagged sections in fixed order: the licence relay through PairingWire, the
 * business profile, and the branch directory. TryDecode walks a shrinking span through the same
 * order and accepts version 1, which has no directory section, or version 2. It returns false
 * instead of throwing on truncation, a bad flag byte, an oversized field, invalid UTF-8 or
 * leftover bytes. Each TryRead helper takes the span by ref and advances it only past what it
 * successfully parsed.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;
using TalroVia.Application.Licensing;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Network;

/// <summary>What a paired location receives about its business: the master's own identity. Without
/// it the same books on four tills carry four business names, and an export names the database
/// where it names the business. It carries the business id, optionally a relayed licence,
/// optionally the business profile and, from version 2 on, optionally the branch directory.</summary>
[EditionFeature(Feature.PosTerminalServer)]
public static class MasterIdentityWire
{
    /// <summary>
    /// Written as the first byte by Encode. The decoder accepts this value and the one before it,
    /// and a version 1 reply simply ends after the profile section.
    /// </summary>
    public const byte Version = 2;
    /// <summary>
    /// The location count travels as a single byte. Encode throws above this cap and
    /// TryReadDirectory returns false above it.
    /// </summary>
    public const int MaximumLocations = 64;

    /// <summary>
    /// Checked against the finished stream in Encode, so an oversized reply throws only after it
    /// has been fully built.
    /// </summary>
    public const int MaximumPayload = 2 * 1024 * 1024;
    /// <summary>
    /// Cap on a text field's UTF-8 byte count. It sits well below 65535, so the 2-byte length
    /// prefix always holds it, and both WriteText and TryReadText enforce it.
    /// </summary>
    public const int MaximumFieldBytes = 4096;
    /// <summary>
    /// Must equal the number of entries Fields returns and the indices TryDecode assigns to the
    /// profile, in the same order.
    /// </summary>
    private const int FieldCount = 11;

    /// <summary>The request: the branch whose licence the client wants refreshed, as its 16
    /// identifier bytes.</summary>
    public static byte[] EncodeRequest(Guid branchUid)
    {
        var bytes = new byte[16];
        Uuid7Storage.WriteBytes(branchUid, bytes);
        return bytes;
    }

    public static bool TryDecodeRequest(ReadOnlySpan<byte> source, out Guid branchUid)
    {
        branchUid = Guid.Empty;
        // The request must be exactly 16 bytes. A uid equal to Guid.Empty is refused.
        if (source.Length != 16) return false;
        branchUid = Uuid7Storage.FromBytes(source);
        return branchUid != Guid.Empty;
    }

    public static bool TryDecode(ReadOnlySpan<byte> source, out MasterIdentity? identity)
    {
        identity = null;

        // The smallest reply is the version byte, the 16 uid bytes and the licence flag. This
        // check guarantees rest[0] exists when the licence flag is read.
        if (source.Length < 1 + 16 + 1
            || source[0] is not (Version - 1) and not Version) return false;

        var version = source[0];
        var businessId = Uuid7Storage.FromBytes(source[1..17]);
        var rest = source[17..];

        MasterLicenceRelay? licence = null;
        var licenceFlag = rest[0];
        rest = rest[1..];
        // && binds tighter than ||. A flag above 1 fails, and a flag of 1 fails unless
        // TryReadRelay consumes a valid relay from rest.
        if (licenceFlag > 1 || licenceFlag == 1 && !PairingWire.TryReadRelay(ref rest, out licence)) return false;

        if (rest.Length < 1 || rest[0] > 1) return false;
        BusinessProfile? profile = null;
        var hasProfile = rest[0] == 1;
        rest = rest[1..];
        if (hasProfile)
        {
            var fields = new string[FieldCount];
            for (var i = 0; i < FieldCount; i++)
            {
                if (!TryReadText(ref rest, out fields[i])) return false;
            }

            if (rest.Length < 4) return false;
            var logoLength = BinaryPrimitives.ReadInt32BigEndian(rest[..4]);
            rest = rest[4..];
            // The logo length is signed. -1 means no logo (null), 0 means an empty array, and
            // anything below -1 or beyond the remaining bytes fails. For example, length 3 with 10
            // bytes left takes 3 bytes and leaves 7.
            if (logoLength < -1 || logoLength > rest.Length) return false;
            var logo = logoLength < 0 ? null : rest[..logoLength].ToArray();
            // Math.Max keeps a -1 length from moving the span.
            rest = rest[Math.Max(logoLength, 0)..];

            if (!TryReadText(ref rest, out var mediaType)) return false;
            profile = new BusinessProfile
            {
                LegalName = fields[0],
                TradingName = fields[1],
                Address = fields[2],
                City = fields[3],
                Province = fields[4],
                Country = fields[5],
                Phone = fields[6],
                Email = fields[7],
                Website = fields[8],
                Sector = fields[9],
                Description = fields[10],
                Logo = logo,
                LogoMediaType = mediaType,
            };
        }

        MasterBranchDirectory? directory = null;
        // A version 1 reply has no directory flag, so directory stays null.
        if (version >= 2)
        {
            if (rest.Length < 1 || rest[0] > 1) return false;
            var hasDirectory = rest[0] == 1;
            rest = rest[1..];
            if (hasDirectory && !TryReadDirectory(ref rest, out directory)) return false;
        }

        // Every byte must be consumed. Trailing data or an empty business uid rejects the whole
        // reply.
        if (rest.Length != 0 || businessId == Guid.Empty) return false;
        identity = new MasterIdentity(businessId, licence, profile, directory);
        return true;
    }
    /// <summary>
    /// The reply TryDecode reads, in the current version's layout: the business id, the licence
    /// relay, the profile with its logo, then the branch directory.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">A text field is longer than
    /// <see cref="MaximumFieldBytes"/>, there are more than <see cref="MaximumLocations"/>
    /// locations, or the whole reply is larger than <see cref="MaximumPayload"/>.</exception>
    public static byte[] Encode(MasterIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        using var stream = new MemoryStream();
        stream.WriteByte(Version);
        WriteUid(stream, identity.BranchUid);

        // The flag byte is always written, so the decoder can read presence before the optional
        // relay.
        stream.WriteByte((byte)(identity.Licence is null ? 0 : 1));
        if (identity.Licence is not null) stream.Write(PairingWire.EncodeRelay(identity.Licence));

        stream.WriteByte((byte)(identity.Profile is null ? 0 : 1));
        if (identity.Profile is { } profile)
        {
            foreach (var field in Fields(profile)) WriteText(stream, field);
            Span<byte> length = stackalloc byte[4];
            // -1 marks an absent logo, so the decoder can tell it apart from a zero-length logo.
            BinaryPrimitives.WriteInt32BigEndian(length, profile.Logo?.Length ?? -1);
            stream.Write(length);
            if (profile.Logo is not null) stream.Write(profile.Logo);
            WriteText(stream, profile.LogoMediaType);
        }

        // The directory flag is always written because Encode emits the current version's layout,
        // which the decoder reads only for version 2 and above.
        stream.WriteByte((byte)(identity.Directory is null ? 0 : 1));
        if (identity.Directory is { } directory)
        {
            // Checked before anything is written, so the single count byte below cannot wrap.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(directory.Locations.Count, MaximumLocations);
            WriteBranch(stream, directory.Branch);
            stream.WriteByte((byte)directory.Locations.Count);
            foreach (var location in directory.Locations) WriteLocation(stream, location);
        }

        ArgumentOutOfRangeException.ThrowIfGreaterThan(stream.Length, MaximumPayload);
        return stream.ToArray();
    }

    private static void WriteBranch(Stream stream, Branch branch)
    {
        WriteUid(stream, branch.Uid);
        // Seven texts in this exact order. TryReadDirectory reads them back into branchText by
        // index, so both sides must change together.
        foreach (var text in new[] { branch.Name, branch.Code, branch.Address, branch.City, branch.Province, branch.Phone, branch.TimeZoneId })
            WriteText(stream, text);
        // Writes 0 only when the value is false and 1 otherwise.
        stream.WriteByte((byte)(branch.IsActive == false ? 0 : 1));
        stream.WriteByte((byte)(branch.IsArchived == false ? 0 : 1));
    }
    private static void WriteLocation(Stream stream, Location location)
    {
        WriteUid(stream, location.Uid);
        WriteUid(stream, location.BranchUid);
        WriteText(stream, location.Name);
        WriteText(stream, location.Code);
        WriteText(stream, location.Address);
        Span<byte> number = stackalloc byte[4];
        // Kind travels as a 4-byte big-endian signed integer and is read back unchanged.
        BinaryPrimitives.WriteInt32BigEndian(number, location.Kind);
        stream.Write(number);
        stream.WriteByte((byte)(location.IsSellableFrom == false ? 0 : 1));
        stream.WriteByte((byte)(location.IsActive == false ? 0 : 1));
        stream.WriteByte((byte)(location.IsArchived == false ? 0 : 1));
    }
    private static bool TryReadDirectory(ref ReadOnlySpan<byte> rest,
        out MasterBranchDirectory? directory)
    {
        directory = null;
        if (!TryReadUid(ref rest, out var branchUid)) return false;
        var branchText = new string[7];
        for (var i = 0; i < branchText.Length; i++)
        {
            if (!TryReadText(ref rest, out branchText[i])) return false;
        }

        if (!TryReadFlag(ref rest, out var branchActive) || !TryReadFlag(ref rest, out var branchArchived)
            || rest.Length < 1) return false;
        var count = rest[0];
        rest = rest[1..];
        // The directory is rejected when the count exceeds MaximumLocations or the branch name,
        // text index 0, is blank.
        if (count > MaximumLocations || string.IsNullOrWhiteSpace(branchText[0])) return false;
        var branch = new Branch
        {
            Uid = branchUid,
            Name = branchText[0],
            Code = branchText[1],
            Address = branchText[2],
            City = branchText[3],
            Province = branchText[4],
            Phone = branchText[5],
            TimeZoneId = branchText[6],
            IsActive = branchActive,
            IsArchived = branchArchived,
        };
        var locations = new List<Location>(count);
        for (var i = 0; i < count; i++)
        {
            // Fields are read in the order WriteLocation wrote them: two uids, three texts, then
            // the 4-byte kind.
            if (!TryReadUid(ref rest, out var locationUid) || !TryReadUid(ref rest, out var owner)
                || !TryReadText(ref rest, out var name) || !TryReadText(ref rest, out var code)
                || !TryReadText(ref rest, out var address) || rest.Length < 4) return false;
            var kind = BinaryPrimitives.ReadInt32BigEndian(rest[..4]);
            rest = rest[4..];
            // Each location must belong to the directory's own branch and have a non-blank name.
            // One bad location rejects the whole directory.
            if (!TryReadFlag(ref rest, out var sellable) || !TryReadFlag(ref rest, out var active)
                || !TryReadFlag(ref rest, out var archived)
                || owner != branchUid || string.IsNullOrWhiteSpace(name)) return false;
            locations.Add(new Location
            {
                Uid = locationUid,
                BranchUid = owner,
                Name = name,
                Code = code,
                Address = address,
                Kind = kind,
                IsSellableFrom = sellable,
                IsActive = active,
                IsArchived = archived,
            });
        }
        directory = new MasterBranchDirectory(branch, locations);
        return true;
    }

    private static void WriteUid(Stream stream, Guid uid)
    {
        Span<byte> bytes = stackalloc byte[16];
        Uuid7Storage.WriteBytes(uid, bytes);
        stream.Write(bytes);
    }

    private static bool TryReadUid(ref ReadOnlySpan<byte> source, out Guid uid)
    {
        uid = Guid.Empty;
        // The span is left untouched when fewer than 16 bytes remain. An empty uid consumes its
        // bytes but still returns false, which aborts the caller.
        if (source.Length < 16) return false;
        uid = Uuid7Storage.FromBytes(source[..16]);
        source = source[16..];
        return uid != Guid.Empty;
    }

    private static bool TryReadFlag(ref ReadOnlySpan<byte> source, out bool value)
    {
        value = false;
        // Any byte other than 0 or 1 is rejected rather than read as true.
        if (source.Length < 1 || source[0] > 1) return false;
        value = source[0] == 1;
        source = source[1..];
        return true;
    }
    private static string[] Fields(BusinessProfile profile) =>
    [
        profile.LegalName, profile.TradingName, profile.Address, profile.City,
        profile.Province, profile.Country, profile.Phone, profile.Email,
        profile.Website, profile.Sector, profile.Description,
    ];

    private static void WriteText(Stream stream, string? value)
    {
        // Null is written as an empty string, so the decoder returns "" and never null.
        var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(bytes.Length, MaximumFieldBytes);
        Span<byte> length = stackalloc byte[2];
        // The cast loses nothing because the length has just been capped at MaximumFieldBytes.
        BinaryPrimitives.WriteUInt16BigEndian(length, (ushort)bytes.Length);
        stream.Write(length);
        stream.Write(bytes);
    }

    private static bool TryReadText(ref ReadOnlySpan<byte> source, out string value)
    {
        value = string.Empty;
        if (source.Length < 2) return false;
        var length = BinaryPrimitives.ReadUInt16BigEndian(source[..2]);
        // Source holds at least 2 bytes here, so the subtraction is never negative. For example, a
        // prefix of 5 with only 4 bytes after it fails.
        if (length > MaximumFieldBytes || length > source.Length - 2) return false;
        try
        {
            // A strict decoder throws on invalid UTF-8, and the catch turns that into false.
            value = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(source.Slice(2, length));
        }
        catch (DecoderFallbackException) { return false; }
        // The span moves past the prefix and text only on success.
        source = source[(2 + length)..];
        return true;
    }
}
