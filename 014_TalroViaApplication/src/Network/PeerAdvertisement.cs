using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using TalroVia.Application.Updates;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Network;

/// <summary>
/// What a node says about itself on the UDP multicast group. A datagram, so there is no session
/// and no acknowledgement: a lost one is repeated seconds later.
/// </summary>
[EditionFeature(Feature.PeerDiscovery)]
public sealed record PeerAdvertisement(
    Guid BranchUid,
    Guid DeviceUid,
    int Ordinal,
    long InstallEpoch,
    int ChannelPort,
    string Name)
{
    /// <summary>What this datagram is, before anything else is believed about it.</summary>
    public static ReadOnlySpan<byte> Magic => "SPOS"u8;

    /// <summary>
    /// The layout. A datagram this peer does not recognise is not understood and is therefore
    /// dropped rather than guessed at — the same conservative reading a newer version gets.
    /// </summary>
    public const byte ProtocolVersion = 2;

    /// <summary>
    /// A workstation's hostname, and no more than that.
    /// </summary>
    public const int MaximumNameBytes = 64;

    /// <summary>
    /// Everything ahead of the name: the four magic bytes, the version, the spare-byte slot, two
    /// sixteen-byte UUIDs, the ordinal, the install epoch, the channel port, and the name's own
    /// one-byte length.
    /// </summary>
    public const int HeaderLength = 4 + 1 + 1 + 16 + 16 + 2 + 8 + 2 + 1;

    /// <summary>The most a datagram here can ever be, so a receive buffer can be this big and no bigger.</summary>
    public const int MaximumLength = HeaderLength + MaximumNameBytes;

    /// <summary>
    /// Writes this object into <paramref name="destination"/> and returns whether it fitted.
    /// </summary>
    /// <remarks>
    /// No certificate, and no version: those travel on their own, after the mutual handshake
    /// authenticates both ends.
    /// </remarks>
    /// <returns>
    /// <see langword="false"/> rather than truncating, because half an identity is not a smaller
    /// identity and a datagram that arrives as half a UUID is worse than none.
    /// </returns>
    public bool TryEncode(Span<byte> destination, out int written)
    {
        // The ordinal and the port each travel as an unsigned sixteen-bit field, so anything
        // outside 0..65535 (port 1..65535) is refused here rather than silently wrapped by the
        // casts below.
        ArgumentOutOfRangeException.ThrowIfNegative(Ordinal);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(Ordinal, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfNegative(InstallEpoch);
        ArgumentOutOfRangeException.ThrowIfLessThan(ChannelPort, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(ChannelPort, ushort.MaxValue);

        written = 0;
        // A null name is sent as an empty one; the name is cut to fit before the length check, so
        // only a destination shorter than the header plus at most 64 bytes can fail.
        byte[] name = TruncateToFit(Name ?? string.Empty);
        if (destination.Length < HeaderLength + name.Length) return false;

        Magic.CopyTo(destination);
        destination[4] = ProtocolVersion;
        // Written as zero because the decoder refuses any datagram whose spare byte is not zero.
        destination[5] = 0; // reserved
        Uuid7Storage.WriteBytes(BranchUid, destination.Slice(6, 16));
        Uuid7Storage.WriteBytes(DeviceUid, destination.Slice(22, 16));
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(38, 2), (ushort)Ordinal);
        BinaryPrimitives.WriteInt64BigEndian(destination.Slice(40, 8), InstallEpoch);
        BinaryPrimitives.WriteUInt16BigEndian(destination.Slice(48, 2), (ushort)ChannelPort);
        // The length byte sits at offset 50, the last header byte; HeaderLength is 51, so the name
        // starts at offset 51.
        destination[50] = (byte)name.Length;
        name.CopyTo(destination[HeaderLength..]);

        written = HeaderLength + name.Length;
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
    public static bool TryDecode(ReadOnlySpan<byte> source, out PeerAdvertisement? advertisement)
    {
        return TryDecode(source, out advertisement, out _);
    }

    /// <summary>
    /// <see cref="TryDecode(ReadOnlySpan{byte}, out PeerAdvertisement?)"/>, plus why a datagram
    /// that bounced on the version alone bounced — which is a thing worth seeing, because a peer
    /// refused like that has nothing at all else wrong with it.
    /// </summary>
    public static bool TryDecode(
        ReadOnlySpan<byte> source,
        out PeerAdvertisement? advertisement,
        out PeerAdvertisementRefusal refusal)
    {
        advertisement = null;
        refusal = PeerAdvertisementRefusal.Malformed;

        // Anything shorter than the 51-byte header or longer than the 115-byte maximum cannot be
        // this layout.
        if (source.Length < HeaderLength || source.Length > MaximumLength) return false;
        if (!source[..4].SequenceEqual(Magic)) { refusal = PeerAdvertisementRefusal.NotThisProduct; return false; }
        if (source[4] != ProtocolVersion)
        {
            // Only a version mismatch gets a refusal other than Malformed, so a peer turned away
            // on version alone can be told apart from garbage.
            refusal = source[4] < ProtocolVersion
                ? PeerAdvertisementRefusal.PeerProtocolTooOld
                : PeerAdvertisementRefusal.PeerProtocolTooNew;
            return false;
        }
        if (source[5] != 0) return false;
        // From here on every failure reports None, so the refusal only distinguishes the version,
        // magic and gross-size cases.
        refusal = PeerAdvertisementRefusal.None;

        int nameLength = source[50];
        // The declared name length must account for every remaining byte exactly; trailing bytes
        // or a short name are both refused.
        if (source.Length != HeaderLength + nameLength) return false;

        string? name;
        // The throwing decoder rejects invalid UTF-8 instead of substituting replacement
        // characters.
        try { name = new UTF8Encoding(false, true).GetString(source[HeaderLength..]); }
        catch (DecoderFallbackException) { return false; }

        int channelPort = BinaryPrimitives.ReadUInt16BigEndian(source.Slice(48, 2));
        if (channelPort == 0) return false; // nothing we could ever connect back to

        long installEpoch = BinaryPrimitives.ReadInt64BigEndian(source.Slice(40, 8));
        // Zero and negative epochs are refused, matching the non-negative check on the encoding
        // side.
        if (installEpoch < 1) return false; // outside C29

        advertisement = new PeerAdvertisement(
            BranchUid: Uuid7Storage.FromBytes(source.Slice(6, 16)),
            DeviceUid: Uuid7Storage.FromBytes(source.Slice(22, 16)),
            Ordinal: BinaryPrimitives.ReadUInt16BigEndian(source.Slice(38, 2)),
            InstallEpoch: installEpoch,
            ChannelPort: channelPort,
            Name: name);
        return true;
    }

    /// <summary>
    /// The name's UTF-8, cut to <see cref="MaximumNameBytes"/> without leaving a half character —
    /// so it reads on the far side exactly as it did here.
    /// </summary>
    public static byte[] TruncateToFit(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        if (Encoding.UTF8.GetByteCount(name) <= MaximumNameBytes)
        {
            return Encoding.UTF8.GetBytes(name);
        }

        // Builds whole runes only, so a cut never splits a multi-byte sequence; for example, a
        // name of 63 ASCII bytes followed by a two-byte character yields 63 bytes.
        var result = new StringBuilder(name.Length);
        int bytes = 0;
        foreach (Rune rune in name.EnumerateRunes())
        {
            int length = rune.Utf8SequenceLength;
            // Stops at the first rune that would overflow, even when a shorter rune later could
            // still fit.
            if (bytes + length > MaximumNameBytes) break;
            result.Append(rune.ToString());
            bytes += length;
        }
        return Encoding.UTF8.GetBytes(result.ToString());
    }
}
