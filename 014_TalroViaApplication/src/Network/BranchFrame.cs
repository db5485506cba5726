using System;
using System.Buffers.Binary;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
///     The wire framing of a replication socket: one kind octet, then a four-octet
///     big-endian body length, then the body.
///     <para>
///         A pure codec over spans — no socket — so both the leader's server
///         and the joiner's client use the same bytes.
///     </para>
///     <para>
///         The length counts the body only, not the five-octet header.
///     </para>
/// </summary>
[EditionFeature(Feature.BranchConfiguration)]
public static class BranchFrame
{
    /// <summary>Octets of framing before the body.</summary>
    public const int HeaderLength = 1 + 4;

    /// <summary>Writes a frame header into the first <see cref="HeaderLength" /> octets of <paramref name="destination" />.</summary>
    public static void WriteHeader(Span<byte> destination, byte kind, int payloadLength, int maximumPayload)
    {
        ArgumentOutOfRangeException.ThrowIfZero(kind);
        ArgumentOutOfRangeException.ThrowIfNegative(payloadLength);
        // The same bound the reader enforces, so a frame written here is never refused by the peer
        // for its length.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(payloadLength, maximumPayload);

        destination[0] = kind;
        // Big-endian to match TryReadHeader; the slice writes only octets one to four.
        BinaryPrimitives.WriteInt32BigEndian(destination.Slice(1), payloadLength);
    }

    /// <summary>
    ///     Reads and validates a frame header.  The declared body length is
    ///     bounds-checked before any buffer is sized from it, so a hostile peer
    ///     cannot announce a gigabyte and make us rent one.
    /// </summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> source, int maximumPayload, out byte kind,
        out int payloadLength)
    {
        kind = 0;
        payloadLength = 0;

        // The header is read only when all five octets are present; a short buffer is refused, not
        // partly read.
        if (source.Length < HeaderLength) return false;

        // Zero is the one kind that is never valid — and the value of every byte
        // in a fresh buffer, so it must be refused by name, not by accident.
        if (source[0] == 0) return false;

        var length = BinaryPrimitives.ReadInt32BigEndian(source.Slice(1));
        // The length is read as signed, so values with the top bit set come out negative and are
        // refused along with oversized ones.
        if (length < 0 || length > maximumPayload) return false;

        // The outputs are set only after every check passes, so a refused header leaves them zero.
        kind = source[0];
        payloadLength = length;
        return true;
    }
}
