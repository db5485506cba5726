using System;
using System.Buffers.Binary;

using TalroVia.Core.Identity;
using TalroVia.Core.Sync;

namespace TalroVia.Application.Sync;

/// <summary>
/// One upstream queue entry, by reference: the coordinate, the entity kind, and the
/// document it belongs to.
/// </summary>
public readonly record struct LanUpstreamItem(
    OplogCoordinate Coordinate,
    OplogEntityKind Kind,
    Guid EntityUid)
{
    /// <summary>The fixed encoded width: 37 bytes.</summary>
    public const int Length = 37;

    /// <summary>Encodes to the queue's <c>opaque_reference</c> blob.</summary>
    /// <exception cref="ArgumentOutOfRangeException">The coordinate or reference is not positive.</exception>
    public static byte[] Encode(LanUpstreamItem item)
    {
        // All three coordinate parts must be at least 1. TryDecode applies the same rule, so
        // whatever Encode writes it can also read back.
        ArgumentOutOfRangeException.ThrowIfLessThan(item.Coordinate.DeviceOrdinal, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(item.Coordinate.InstallEpoch, 1L);
        ArgumentOutOfRangeException.ThrowIfLessThan(item.Coordinate.Seq, 1L);
        if (item.EntityUid == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(item), "A queued item with no reference names no document (D10).");
        }

        // Layout is ordinal 4 bytes at 0, epoch 8 at 4, seq 8 at 12, kind 1 at 20, uid 16 at 21.
        // That gives 4+8+8+1+16 = 37, which must stay equal to Length.
        var e = new byte[Length];
        // Big-endian byte order keeps the encoding the same whatever the byte order of the device
        // that wrote it.
        BinaryPrimitives.WriteInt32BigEndian(e.AsSpan(0, sizeof(int)), item.Coordinate.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(e.AsSpan(4, sizeof(long)), item.Coordinate.InstallEpoch);
        BinaryPrimitives.WriteInt64BigEndian(e.AsSpan(12, sizeof(long)), item.Coordinate.Seq);
        // The kind gets one byte, so only values 0 to 255 survive the cast. TryDecode rejects any
        // byte that is not a defined kind.
        e[20] = (byte)item.Kind;
        // The uid goes through Uuid7Storage, and decoding reads it back through the same helper,
        // so both sides agree on its byte order.
        Uuid7Storage.WriteBytes(item.EntityUid, e.AsSpan(21, 16));
        return e;
    }

    /// <summary>Decodes one entry, or reports a malformed one it must skip rather than throw on.</summary>
    public static bool TryDecode(ReadOnlySpan<byte> source, out LanUpstreamItem item)
    {
        // A failed decode leaves item at default, never partly filled.
        item = default;
        // A wrong length or an unknown kind byte returns false rather than throwing, so one bad
        // entry can be skipped without stopping the rest.
        if (source.Length != Length
            || !Enum.IsDefined((OplogEntityKind)source[20]))
        {
            return false;
        }

        var coordinate = new OplogCoordinate(
            BinaryPrimitives.ReadInt32BigEndian(source.Slice(0, sizeof(int))),
            BinaryPrimitives.ReadInt64BigEndian(source.Slice(4, sizeof(long))),
            BinaryPrimitives.ReadInt64BigEndian(source.Slice(12, sizeof(long))));
        // The positivity rules from Encode are checked again here, because the bytes may not have
        // come from Encode.
        if (coordinate.DeviceOrdinal < 1
            || coordinate.InstallEpoch < 1L
            || coordinate.Seq < 1L)
        {
            return false;
        }

        // An empty uid names no document, so that entry is rejected too.
        var reference = Uuid7Storage.FromBytes(source.Slice(21, 16));
        if (reference == Guid.Empty)
        {
            return false;
        }

        item = new LanUpstreamItem(coordinate, (OplogEntityKind)source[20], reference);
        return true;
    }
}
