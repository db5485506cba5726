using System.Buffers.Binary;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Network;

/// <summary>
/// What the master PC publishes on the outlet subnet so that a terminal can find it without
/// being told an address: the branch it serves, its own installation, and the shop's name.
///
/// Not an identity: what the terminal does with a beacon is check it against what it was
/// admitted under and against the licence in its own hand.
///
/// Its own magic: "SPMP".
/// </summary>
[EditionFeature(Feature.PosTerminalServer)]
public sealed record MasterPcBeacon(Guid BranchUid, Guid DeviceUid, string ShopName)
{
    public const byte ProtocolVersion = 1;

    /// <summary>How much of the shop's name travels. Past this the name is cut to fit rather
    /// than refused: a long name is cosmetic, and the master must still be findable.</summary>
    public const int MaximumNameBytes = 64;

    /// <summary>
    /// Magic 4, version 1, reserved 1, branch uid 16, device uid 16, name length 1: 39.
    /// </summary>
    public const int HeaderLength = 4 + 1 + 1 + 16 + 16 + 1; // 39

    public const int MaximumLength = HeaderLength + MaximumNameBytes; // 103

    public static ReadOnlySpan<byte> Magic => "SPMP"u8;

    /// <summary>Writes the beacon into <paramref name="destination"/>, returning how long it is.
    /// False when the destination cannot hold the header and the (possibly cut) name; see
    /// <see cref="HeaderLength"/>.</summary>
    public bool TryEncode(Span<byte> destination, out int written)
    {
        written = 0;
        // The name is cut to fit before the size check, so a long shop name never makes encoding
        // fail.
        var name = PeerAdvertisement.TruncateToFit(ShopName ?? string.Empty);
        if (destination.Length < HeaderLength + name.Length) return false;

        Magic.CopyTo(destination);
        destination[4] = ProtocolVersion;
        destination[5] = 0; // Reserved
        Uuid7Storage.WriteBytes(BranchUid, destination.Slice(6, 16));
        Uuid7Storage.WriteBytes(DeviceUid, destination.Slice(22, 16));
        // Safe as one byte only while MaximumNameBytes stays below 256.
        destination[38] = (byte)name.Length;
        name.CopyTo(destination[HeaderLength..]);
        written = HeaderLength + name.Length;
        return true;
    }

    public static bool TryDecode(ReadOnlySpan<byte> source, out MasterPcBeacon? beacon)
    {
        beacon = null;
        if (source.Length < HeaderLength || source.Length > MaximumLength) return false;
        if (!source[..4].SequenceEqual(Magic)) return false;
        // The reserved byte must be zero; a non-zero value rejects the beacon so it stays free for
        // later use.
        if (source[4] != ProtocolVersion || source[5] != 0) return false;

        var nameLength = source[38];
        // The declared name length must account for every remaining byte; e.g. a 10-byte name
        // means exactly 49 bytes.
        if (source.Length != HeaderLength + nameLength) return false;

        string name;
        try
        {
            name = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(source[HeaderLength..]);
        }
        // A malformed name rejects the datagram: false, not a throw.
        catch (DecoderFallbackException) { return false; }

        var branch = Uuid7Storage.FromBytes(source.Slice(6, 16));
        var device = Uuid7Storage.FromBytes(source.Slice(22, 16));
        // Empty ids are refused so a zero-filled datagram is not taken for a master.
        if (branch == Guid.Empty || device == Guid.Empty) return false;

        beacon = new MasterPcBeacon(branch, device, name);
        return true;
    }
}
