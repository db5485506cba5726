namespace TalroVia.Application.Network;

using System.Buffers.Binary;
using TalroVia.Core.Editions;

/// <summary>
/// "Who are you?" question: a fixed-length datagram of magic, protocol version and zero padding.
/// </summary>
[EditionFeature(Feature.BranchPairing)]
public static class WhoAreYou
{
    public const byte ProtocolVersion = 1;

    /// <summary>4 magic + 1 version + 1 zero byte, zero-padded to a fixed length.</summary>
    public const int Length = 256;

    public static ReadOnlySpan<byte> Magic => "SPWY"u8;

    public static bool TryEncode(Span<byte> destination)
    {
        if (destination.Length < Length)
        {
            return false;
        }

        // Only the first Length bytes are zeroed; a larger buffer keeps whatever lies beyond them,
        // and the caller should send only that prefix.
        destination[..Length].Clear();
        Magic.CopyTo(destination);
        destination[4] = ProtocolVersion;
        // Already zero after the clear; set explicitly to match the byte IsQuestion checks.
        destination[5] = 0;
        return true;
    }

    /// <summary>
    /// Exact question shape: the full fixed length, the magic, the version, and zeros after.
    /// </summary>
    public static bool IsQuestion(ReadOnlySpan<byte> source)
    {
        // Length must match exactly, so a longer datagram carrying a valid prefix is still
        // rejected.
        if (source.Length != Length
            || !source[..4].SequenceEqual(Magic)
            || source[4] != ProtocolVersion
            || source[5] != 0)
        {
            return false;
        }

        // Any nonzero padding rejects the packet, which leaves no room for extra payload under
        // this version number.
        foreach (var padding in source[6..])
        {
            if (padding != 0)
            {
                return false;
            }
        }

        return true;
    }
}
