using System.Buffers;
using System.Buffers.Binary;
using TalroVia.Application.Updates;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Network;

/// <summary>
/// A datagram that means "your catch-up is due" and says nothing else.
/// It is not a synchronisation message: it carries no ingredient, and acting on it irreversibly
/// is forbidden because it has no authentication.
/// </summary>
[EditionFeature(Feature.PeerDiscovery)]
public sealed record PeerNudge(Guid BranchUid, Guid DeviceUid, long InstallEpoch)
{
    /// <summary>What this datagram is, before anything else is believed about it.</summary>
    public static ReadOnlySpan<byte> Magic => "SPNG"u8;

    /// <summary>The layout. A datagram this peer does not recognise is not understood and is dropped.</summary>
    public const byte ProtocolVersion = 1;

    /// <summary>The size of the message — fixed, forty-six bytes, and never more.</summary>
    public const int Length = 4 + 1 + 1 + 16 + 16 + 8;

    /// <summary>
    /// Writes this object into <paramref name="destination"/> and returns whether it fitted.
    /// </summary>
    /// <remarks>
    /// <see langword="false"/> rather than truncating, because half an identity is not a smaller
    /// identity and a datagram that arrives as half a UUID is worse than none.
    /// </remarks>
    public bool TryEncode(Span<byte> destination)
    {
        // A negative epoch is refused when sent, just as an epoch below one is refused when
        // received.
        ArgumentOutOfRangeException.ThrowIfNegative(InstallEpoch);
        // Length is 46 bytes: magic 4, version 1, spare 1, two 16-byte UUIDs, then an eight-byte
        // epoch at offset 38.
        if (destination.Length < Length) return false;

        Magic.CopyTo(destination);
        destination[4] = ProtocolVersion;
        // Written as zero because the decoder refuses any nudge whose spare byte is not zero.
        destination[5] = 0; // reserved
        Uuid7Storage.WriteBytes(BranchUid, destination.Slice(6, 16));
        Uuid7Storage.WriteBytes(DeviceUid, destination.Slice(22, 16));
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(38, 8), InstallEpoch);
        return true;
    }

    /// <summary>
    /// Reads a received datagram, or <see langword="null"/> when it is not one this node
    /// understands.
    /// </summary>
    /// <remarks>
    /// "Not understood" covers a newer <see cref="ProtocolVersion"/> as well as garbage.
    /// The wrong branch is not rejected here.
    /// </remarks>
    public static bool TryDecode(ReadOnlySpan<byte> source, out PeerNudge? nudge)
    {
        nudge = null;
        // The layout is fixed, so any other length, shorter or longer, is refused outright.
        if (source.Length != Length) return false;
        if (!source[..4].SequenceEqual(Magic)) return false;
        // Any other version, older or newer, is dropped; unlike the advertisement, no reason is
        // reported.
        if (source[4] != ProtocolVersion) return false;
        if (source[5] != 0) return false;

        long installEpoch = BinaryPrimitives.ReadInt64BigEndian(source.Slice(38, 8));
        if (installEpoch < 1) return false; // outside C29

        nudge = new PeerNudge(
            BranchUid: Uuid7Storage.FromBytes(source.Slice(6, 16)),
            DeviceUid: Uuid7Storage.FromBytes(source.Slice(22, 16)),
            InstallEpoch: installEpoch);
        return true;
    }

}
