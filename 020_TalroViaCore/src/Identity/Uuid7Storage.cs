namespace TalroVia.Core.Identity;

/// <summary>
/// The one byte order a version 7 identifier is stored in and compared by, everywhere in the
/// platform.
/// </summary>
/// <remarks>
/// <para>
/// <b>Why storage order is a decision, not a default.</b> <see cref="Guid.ToByteArray()"/> returns
/// mixed endianness: the first three groups little-endian, the last big-endian. Stored that way, an
/// unsigned byte-string comparison (PostgreSQL <c>bytea</c>, SQLite <c>BLOB</c>) would not give time
/// order. Here every identifier is stored big-endian, where the unsigned byte-string order is the
/// time order.
/// </para>
/// <para>
/// Every persisted version 7 identifier flows through <see cref="WriteBytes"/> /
/// <see cref="FromBytes"/> / <see cref="Compare(Guid, Guid)"/>, never through raw
/// <see cref="Guid.ToByteArray()"/>.
/// </para>
/// </remarks>
public static class Uuid7Storage
{
    /// <summary>The bytes a stored identifier takes: <see cref="Uuid7.Size"/>.</summary>
    public const int Length = Uuid7.Size;

    /// <summary>The same width as <see cref="Length"/>, under the name storage code reads it by.</summary>
    public const int StorageLength = Length;

    /// <summary>The same width as <see cref="Length"/>, under the name buffer code reads it by.</summary>
    public const int ByteLength = Length;

    /// <summary>
    /// Writes <paramref name="id"/> as 16 bytes in big-endian byte-string order.
    /// </summary>
    /// <remarks>
    /// The opposite of <see cref="Guid.ToByteArray()"/>, which hands back mixed endianness: the first
    /// three groups little-endian, the last big-endian. Ordering the bytes <see cref="Guid.ToByteArray()"/>
    /// returns therefore sorts the wrong thing.
    /// </remarks>
    /// <exception cref="ArgumentException"><paramref name="destination"/> is shorter than the identifier.</exception>
    public static void WriteBytes(Guid id, Span<byte> destination)
    {
        // With bigEndian set the bytes come out in the same order Compose wrote them, so byte
        // order equals time order. A destination longer than 16 bytes is accepted and only its
        // first 16 bytes are written.
        if (!id.TryWriteBytes(destination, bigEndian: true, out _))
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A stored identifier needs {Uuid7.Size} bytes; received {destination.Length}."),
                nameof(destination));
        }
    }

    /// <summary>Reads bytes that <see cref="WriteBytes"/> produced back into an identifier.</summary>
    /// <exception cref="ArgumentException"><paramref name="stored"/> is not 16 bytes.</exception>
    public static Guid FromBytes(ReadOnlySpan<byte> stored)
    {
        // Only exactly 16 bytes are accepted, both here and in Compare; WriteBytes is looser and
        // accepts a longer destination.
        if (stored.Length != Uuid7.Size)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A stored identifier is {Uuid7.Size} bytes; received {stored.Length}."),
                nameof(stored));
        }

        // It has to be read big-endian as well; a mismatched flag would hand back a different
        // identifier.
        return new Guid(stored, bigEndian: true);
    }

    /// <summary>
    /// Compares two identifiers by their time order — by byte order in storage, so the answer matches what a
    /// time-ordered index holds.
    /// </summary>
    public static int Compare(Guid left, Guid right)
    {
        // Both storage forms are built on the stack, so a comparison allocates nothing.
        Span<byte> leftBytes = stackalloc byte[Uuid7.Size];
        Span<byte> rightBytes = stackalloc byte[Uuid7.Size];

        WriteBytes(left, leftBytes);
        WriteBytes(right, rightBytes);

        // This compares storage bytes rather than using Guid.CompareTo, so in-memory ordering
        // matches the database index.
        return Compare(leftBytes, rightBytes);
    }

    /// <summary>Compares two 16-byte storage forms the way an index compares them. See <see cref="Compare(Guid, Guid)"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="left"/> or <paramref name="right"/> is not 16 bytes.</exception>
    public static int Compare(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != Uuid7.Size)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A stored identifier is {Uuid7.Size} bytes; received {left.Length}."),
                nameof(left));
        }

        if (right.Length != Uuid7.Size)
        {
            throw new ArgumentException(
                FormattableString.Invariant($"A stored identifier is {Uuid7.Size} bytes; received {right.Length}."),
                nameof(right));
        }

        // SequenceCompareTo over bytes is unsigned and lexicographic. The sign of the result is
        // what callers can rely on, not its magnitude.
        return left.SequenceCompareTo(right); // unsigned bytewise — the order memcmp produces
    }
}

/// <summary>
/// The comparer form of <see cref="Uuid7Storage.Compare(Guid, Guid)"/>, for ordered collections
/// keyed by version 7 identifiers.
/// </summary>
/// <remarks>
/// It lets a caller write <c>new SortedSet&lt;Guid&gt;(Uuid7StorageOrder.Instance)</c> without
/// re-deriving the storage rule.
/// </remarks>
public sealed class Uuid7StorageOrder : IComparer<Guid>
{
    /// <summary>
    /// Private so that only the shared Instance exists; it holds no state.
    /// </summary>
    private Uuid7StorageOrder()
    {
    }

    /// <summary>
    /// Compares two identifiers by their time order — via <see cref="Uuid7Storage.Compare(Guid, Guid)"/>
    /// (storage bytes).
    /// </summary>
    public int Compare(Guid x, Guid y) => Uuid7Storage.Compare(x, y);

    /// <summary>The process-wide shared instance.</summary>
    public static Uuid7StorageOrder Instance { get; } = new();
}
