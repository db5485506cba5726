using System.Buffers.Binary;

namespace TalroVia.Core.Identity;

/// <summary>
/// The <b>version 7</b> identifier layout of RFC 9562 §5.7, across all 128 bits.
/// </summary>
/// <remarks>
/// <para>
/// <b>The layout.</b> The value holds, in this order, a 48-bit Unix millisecond timestamp, the
/// fixed version nibble, a twelve-bit sequence, the variant field and a random tail. The version
/// nibble, the variant field and the clock ordering are one format, and they are written as one
/// format. Ordering is the reason the version is 7 at all: a version 4 identifier carries no
/// timestamp and cannot be sorted by age.
/// </para>
/// <para>
/// The bytes are written big-endian. This is not the layout <see cref="Guid.ToByteArray()"/>
/// returns: that method uses <i>mixed</i> endianness, so sorting its bytes does not give time order.
/// </para>
/// </remarks>
public static class Uuid7
{
    /// <summary>The size of the value in bytes.</summary>
    public const int Size = 16;

    /// <summary>The RFC version nibble: time-ordered with random fill.</summary>
    public const int Version = 7;

    /// <summary>The bits of the sequence within one clock value, the twelve <c>rand_a</c> bits of RFC 9562.</summary>
    public const int CounterBits = 12;

    /// <summary>The largest value the sequence can take: 4095.</summary>
    public const int CounterMask = (1 << CounterBits) - 1;

    /// <summary>The largest millisecond value that fits the 48-bit timestamp field of RFC 9562 §5.7.</summary>
    public const long MaxUnixMilliseconds = (1L << 48) - 1;

    /// <summary>The random tail, in bytes. It holds the variant field and the 62-bit <c>rand_b</c>.</summary>
    public const int RandomTailBytes = 8;

    /// <summary>
    /// Four bits wide; the version sits at bits 12..15 of the first word, just above the twelve-bit
    /// sequence, so the shift that places it is CounterBits.
    /// </summary>
    private const int VersionBitCount = 4; // the version nibble, after the 48-bit timestamp
    /// <summary>
    /// 64 bits minus the 48-bit timestamp leaves 16 bits below it, which hold the version nibble
    /// and the sequence.
    /// </summary>
    private const int TimestampShift = 16; // the 48-bit timestamp fills the top of the first 64-bit word

    // Bits 48..51 of the value: the fixed version nibble, just above the twelve bits of the sequence.
    private const ulong VersionBits = (ulong)Version << CounterBits;

    // Bits 64..65 of the value: the RFC variant field, "10".
    private const byte VariantBits = 0b1000_0000;
    /// <summary>
    /// Keeps the low six bits of the first tail byte and clears its top two, so that ORing
    /// VariantBits always leaves exactly "10" whatever random byte arrived.
    /// </summary>
    private const byte VariantClear = 0b0011_1111;

    /// <summary>
    /// The first word takes bytes 0..7, so the tail starts at byte 8; that byte carries the variant
    /// field.
    /// </summary>
    private const int RandomTailOffset = Size - RandomTailBytes; // 8

    /// <summary>Reads a stored identifier back; see <see cref="Uuid7Storage.FromBytes"/>.</summary>
    public static Guid FromBytes(ReadOnlySpan<byte> stored) => Uuid7Storage.FromBytes(stored);

    /// <summary>
    /// Composes a version 7 identifier from values already decided.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">The timestamp is outside 0..281474976710655, or the counter is outside 0..4095; otherwise it would not fit and the layout would write over the version nibble.</exception>
    /// <exception cref="ArgumentException"><paramref name="randomTail"/> is not <see cref="RandomTailBytes"/> bytes.</exception>
    public static Guid Compose(long unixMilliseconds, int counter, ReadOnlySpan<byte> randomTail)
    {
        // All four range checks run before anything is written, so bad input throws and never
        // yields a partly composed value.
        ArgumentOutOfRangeException.ThrowIfNegative(unixMilliseconds);
        // Above 48 bits the shift by 16 would push timestamp bits off the top of the word.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(unixMilliseconds, MaxUnixMilliseconds);
        ArgumentOutOfRangeException.ThrowIfNegative(counter);
        // A counter above 4095 would be ORed into the version nibble and corrupt it.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(counter, CounterMask);

        if (randomTail.Length != RandomTailBytes)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A version {Version} identifier takes {RandomTailBytes} random bytes; received {randomTail.Length}."),
                nameof(randomTail));
        }

        // Sixteen bytes on the stack; nothing is allocated until the Guid itself is built.
        Span<byte> bytes = stackalloc byte[Size];

        // Timestamp, version and sequence as ONE unsigned 64-bit field, big-endian; they are
        // disjoint bits of one word.
        BinaryPrimitives.WriteUInt64BigEndian(
            bytes,
            ((ulong)unixMilliseconds << TimestampShift) | VersionBits | (uint)counter);

        // The caller's random bytes are copied first and the variant bits are forced afterwards;
        // in the other order the copy would overwrite the variant.
        randomTail.CopyTo(bytes[RandomTailOffset..]);
        // Example: a random byte 0xFF becomes (0xFF & 0x3F) | 0x80 = 0xBF.
        bytes[RandomTailOffset] = (byte)((bytes[RandomTailOffset] & VariantClear) | VariantBits);

        // The bytes are big-endian in memory, so they are read with that flag set.
        return new Guid(bytes, bigEndian: true);
    }
}
