using System;
using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Network;

/// <summary>A revoked installation — a device and the epoch in which it was revoked.</summary>
[EditionFeature(Feature.POS)]
public readonly record struct RevokedDevice(Guid DeviceUid, long InstallEpoch);

/// <summary>
/// The wire form of a revocation holder's answer.
///
/// <para>
/// The holder sends the <i>whole</i> list, every entry stamped with the epoch in which it was
/// revoked, and the branch id, so the requester can compare the branch before it takes the list.
/// </para>
/// </summary>
[EditionFeature(Feature.POS)]
public static class RevocationWire
{
    /// <summary>16 (device) + 8 (epoch) per entry.</summary>
    public const int EntryLength = 16 + 8;

    /// <summary>
    /// A company does not have a thousand revoked computers; this is the ceiling.
    /// </summary>
    public const int MaximumEntries = 1024;

    public static byte[] Encode(Guid branchUid, IReadOnlyList<RevokedDevice> revoked)
    {
        ArgumentNullException.ThrowIfNull(revoked);
        // Keeping the count at or under MaximumEntries keeps the buffer at most 20 + 1024 * 24 =
        // 24,596 bytes, and matches the bound TryDecode enforces.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(revoked.Count, MaximumEntries);

        // Layout: 16 bytes branch id, 4 bytes big-endian count, then 24 bytes per entry. Three
        // entries give 20 + 3 * 24 = 92 bytes; an empty list gives 20.
        byte[] buffer = new byte[20 + (revoked.Count * EntryLength)];
        Uuid7Storage.WriteBytes(branchUid, buffer.AsSpan(0, 16));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(16, 4), revoked.Count);
        int offset = 20;

        foreach (RevokedDevice entry in revoked)
        {
            Uuid7Storage.WriteBytes(entry.DeviceUid, buffer.AsSpan(offset, 16));
            System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(
                buffer.AsSpan(offset + 16, 8), entry.InstallEpoch);
            offset += EntryLength;
        }

        return buffer;
    }

    public static bool TryDecode(
        ReadOnlySpan<byte> source, out Guid branchUid, out IReadOnlyList<RevokedDevice> revoked)
    {
        branchUid = Guid.Empty;
        revoked = Array.Empty<RevokedDevice>();
        if (source.Length < 20) return false;

        int count = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(source.Slice(16, 4));
        // Checked before the length so a negative or huge count cannot make the product overflow
        // or size the list; at most 1024 * 24 stays well within int.
        if (count < 0 || count > MaximumEntries) return false;
        // The length must match the count exactly; trailing or missing bytes reject the whole
        // answer rather than taking part of it.
        if (source.Length != 20 + (count * EntryLength)) return false;

        var entries = new List<RevokedDevice>(count);
        int offset = 20;
        for (int index = 0; index < count; index++)
        {
            var device = Uuid7Storage.FromBytes(source.Slice(offset, 16));
            // One empty device id rejects the whole list; the out values stay at their empty
            // defaults.
            if (device == Guid.Empty) return false;
            entries.Add(new RevokedDevice(
                device,
                System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(source.Slice(offset + 16, 8))));
            offset += EntryLength;
        }

        // The branch id is read after the entries and left for the caller to compare.
        branchUid = Uuid7Storage.FromBytes(source[..16]);
        // Both out values are set only once every entry has been read, so a false return always
        // leaves an empty branch id and an empty list.
        revoked = entries;
        return true;
    }

    /// <summary>A request names only which branch it wants; there is nothing else to say.</summary>
    public static byte[] EncodeRequest(Guid branchUid)
    {
        byte[] buffer = new byte[16];
        Uuid7Storage.WriteBytes(branchUid, buffer);
        return buffer;
    }

    public static bool TryDecodeRequest(ReadOnlySpan<byte> source, out Guid branchUid)
    {
        branchUid = Guid.Empty;
        if (source.Length != 16) return false;
        branchUid = Uuid7Storage.FromBytes(source);
        // A request naming the empty id is refused, though the id is still written to branchUid.
        return branchUid != Guid.Empty;
    }
}
