/*
 * Turns a LicenceMemoryRecord into a flat byte array and back. Encode fills a fixed block at set
 * offsets, followed by the two length-prefixed tokens. TryDecode reads the same offsets in the
 * same order, so moving or adding a field means changing both methods and FixedLength together.
 * Each nullable field is stored as a flag bit plus a filler value. Numbers are little-endian and
 * GUIDs big-endian.
 */
using System.Buffers.Binary;
using TalroVia.Core.Editions;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Licensing;

/// <summary>
/// The byte layout a <see cref="LicenceMemoryRecord"/> is written and read as: a version byte,
/// a flags byte, the fixed fields, then the trial and paid tokens, each prefixed by its length.
/// </summary>
[EditionFeature(Feature.Licensing)]
public static class LicenceMemoryCodec
{
    /// <summary>
    /// Written where an instant is absent. DateTimeOffset rejects it as a tick count, so TryDecode
    /// checks for it before building an instant from that slot.
    /// </summary>
    private const long NoInstant = long.MinValue;

    /// <summary>
    /// Bits of body[1], one per optional field. They must stay distinct, or decode would read one
    /// field's presence as another's.
    /// </summary>
    private const byte FlagPinned = 0x01;
    private const byte FlagPhoneTrial = 0x02;
    private const byte FlagPhoneActivation = 0x04;
    private const byte FlagLogonKey = 0x08;
    private const byte FlagCountedFor = 0x10;

    /// <summary>
    /// Size of a body whose tokens are both empty: 2 header bytes, two 16-byte GUIDs, seven 8-byte
    /// longs, two 4-byte ints and two 2-byte length prefixes, 2+32+56+8+4 = 102.
    /// </summary>
    private const int FixedLength = 102;

    /// <summary>
    /// Writes <paramref name="record"/> in the layout <see cref="TryDecode"/> reads: an absent
    /// business or session key as zero bytes with its flag clear, an absent instant as
    /// <see cref="NoInstant"/>, an absent token as length zero.
    /// </summary>
    /// <exception cref="ArgumentException">A token is longer than <see cref="LicenceMemoryRecord.MaximumTokenBytes"/>.</exception>
    public static byte[] Encode(LicenceMemoryRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var trial = record.TrialToken ?? [];
        var paid = record.PaidToken ?? [];
        // The cap also keeps the (ushort) length casts below from cutting a length short.
        if (trial.Length > LicenceMemoryRecord.MaximumTokenBytes || paid.Length > LicenceMemoryRecord.MaximumTokenBytes)
            throw new ArgumentException("A remembered token is longer than a body may hold.", nameof(record));

        byte flags = 0;
        if (record.PinnedBusinessUid is not null) flags |= FlagPinned;
        if (record.PhoneTrial is not null) flags |= FlagPhoneTrial;
        if (record.PhoneActivation) flags |= FlagPhoneActivation;
        if (record.LogonKeyHash is not null) flags |= FlagLogonKey;
        if (record.StartsCountedForEnd is not null) flags |= FlagCountedFor;

        // Example: a 10-byte trial token and no paid token give 102 + 10 = 112 bytes.
        var body = new byte[FixedLength + trial.Length + paid.Length];
        body[0] = LicenceMemoryRecord.CurrentVersion;
        body[1] = flags;
        var at = 2;
        (record.PinnedBusinessUid ?? Guid.Empty).TryWriteBytes(body.AsSpan(at, 16), bigEndian: true, out _);
        at += 16;
        at = WriteLong(body, at, record.FirstWritten.UtcTicks);
        at = WriteLong(body, at, record.LatestSeen.UtcTicks);
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(at), record.StartsAfterEnd);
        at += 4;
        BinaryPrimitives.WriteInt32LittleEndian(body.AsSpan(at), record.StartsTotal);
        at += 4;
        at = WriteLong(body, at, record.StartsCountedForEnd?.UtcTicks ?? NoInstant);
        at = WriteLong(body, at, record.SeenAtWrite.UtcTicks);
        // The meter reading is stored as raw ticks, not as an instant.
        at = WriteLong(body, at, record.TickAtWrite);
        (record.LogonKeyHash ?? Guid.Empty).TryWriteBytes(body.AsSpan(at, 16), bigEndian: true, out _);
        at += 16;
        at = WriteLong(body, at, record.PhoneTrial?.GrantedAt.UtcTicks ?? NoInstant);
        at = WriteLong(body, at, record.PhoneTrial?.Ends.UtcTicks ?? NoInstant);
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(at), (ushort)trial.Length);
        at += 2;
        trial.CopyTo(body.AsSpan(at));
        at += trial.Length;
        BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(at), (ushort)paid.Length);
        at += 2;
        paid.CopyTo(body.AsSpan(at));
        return body;
    }

    /// <summary>
    /// Reads a body back into a record. Never throws; a body that is too short, of another
    /// version, with oversized tokens or trailing bytes, or with invalid instants gives false
    /// and a null record.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> body, out LicenceMemoryRecord? record)
    {
        record = null;
        // Passing this check means every read up to and including the trial length prefix stays in
        // bounds.
        if (body.Length < FixedLength || body[0] != LicenceMemoryRecord.CurrentVersion) return false;

        try
        {
            var flags = body[1];
            var at = 2;
            var hasPinned = (flags & FlagPinned) != 0;
            // Read whether or not the flag is set; it is kept only when the flag says so.
            var pinned = new Guid(body.Slice(at, 16), bigEndian: true);
            at += 16;
            var firstTicks = ReadLong(body, ref at);
            var latestTicks = ReadLong(body, ref at);
            var startsAfter = BinaryPrimitives.ReadInt32LittleEndian(body[at..]);
            at += 4;
            var startsTotal = BinaryPrimitives.ReadInt32LittleEndian(body[at..]);
            at += 4;
            var countedTicks = ReadLong(body, ref at);
            var seenTicks = ReadLong(body, ref at);
            var tick = ReadLong(body, ref at);
            var logonKey = new Guid(body.Slice(at, 16), bigEndian: true);
            at += 16;
            var phoneStarted = ReadLong(body, ref at);
            var phoneEnded = ReadLong(body, ref at);
            var trialLength = BinaryPrimitives.ReadUInt16LittleEndian(body[at..]);
            at += 2;
            // Here at is 100. The second test makes sure the token and the paid length prefix both
            // fit before either is read: a 10-byte trial needs at least 112 bytes.
            if (trialLength > LicenceMemoryRecord.MaximumTokenBytes
                || body.Length < at + trialLength + 2) return false;
            // A zero length gives null, so a token encoded from an empty array comes back as null.
            var trialToken = trialLength == 0 ? null : body.Slice(at, trialLength).ToArray();
            at += trialLength;
            var paidLength = BinaryPrimitives.ReadUInt16LittleEndian(body[at..]);
            at += 2;
            // Requiring an exact length rejects trailing bytes.
            if (paidLength > LicenceMemoryRecord.MaximumTokenBytes
                || body.Length != at + paidLength) return false;
            var paidToken = paidLength == 0 ? null : body.Slice(at, paidLength).ToArray();

            // A phone trial needs its flag and both instants. If either instant holds NoInstant,
            // the phone trial decodes as absent.
            var phoneTrial = (flags & FlagPhoneTrial) != 0 && phoneStarted != NoInstant && phoneEnded != NoInstant
                ? new PhoneTrialMark(Instant(phoneStarted), Instant(phoneEnded))
                : null;

            record = new LicenceMemoryRecord(
                LicenceMemoryRecord.CurrentVersion,
                hasPinned ? pinned : null,
                Instant(firstTicks),
                Instant(latestTicks),
                trialToken,
                paidToken,
                phoneTrial,
                (flags & FlagPhoneActivation) != 0,
                startsAfter,
                (flags & FlagCountedFor) != 0 && countedTicks != NoInstant ? Instant(countedTicks) : null,
                startsTotal,
                Instant(seenTicks),
                tick,
                (flags & FlagLogonKey) != 0 ? logonKey : null);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            // Reached when a stored tick count is outside the range DateTimeOffset accepts, for
            // example NoInstant in a slot that must hold an instant.
            return false;
        }
    }

    private static int WriteLong(Span<byte> span, int at, long value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(span[at..], value);
        return at + 8;
    }

    private static long ReadLong(ReadOnlySpan<byte> body, ref int at)
    {
        var value = BinaryPrimitives.ReadInt64LittleEndian(body[at..]);
        at += 8;
        return value;
    }

    /// <summary>
    /// Every instant comes back with a zero offset. Encode stores UtcTicks, so the moment is the
    /// same but any original offset is not kept.
    /// </summary>
    private static DateTimeOffset Instant(long ticks) => new(ticks, TimeSpan.Zero);
}
