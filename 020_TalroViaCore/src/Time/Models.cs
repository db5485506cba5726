/*
 * Defines two time-related value types: a 16-byte boot session identity backed by a Guid, and a
 * span of business days paired with a half-open UTC interval. BootSessionId reads and writes bytes
 * in big-endian order and compares by its Guid.
 */
using System;
using System.Globalization;

namespace TalroVia.Core.Time;

public readonly struct BootSessionId : IEquatable<BootSessionId>
{
    /// <summary>
    /// FromBytes requires exactly this many bytes, while WriteBytes accepts a longer destination
    /// and fills only the first 16.
    /// </summary>
    public const int Size = 16;

    /// <summary>The stored width, the same as <see cref="Size"/>.</summary>
    public const int ByteLength = Size;
    private readonly Guid _value;

    private BootSessionId(Guid value)
    {
        _value = value;
    }

    /// <summary>
    /// Both default(BootSessionId) and all-zero input bytes report false.
    /// </summary>
    public bool IsSpecified => _value != Guid.Empty;

    public static BootSessionId FromBytes(ReadOnlySpan<byte> value)
    {
        if (value.Length != Size)
        {
            throw new ArgumentException($"A boot session identity is {Size} bytes; received {value.Length}.", nameof(value));
        }

        return new BootSessionId(new Guid(value, bigEndian: true));
    }

    public static BootSessionId FromGuid(Guid value) => new(value);

    public void WriteBytes(Span<byte> destination)
    {
        if (destination.Length < Size)
        {
            throw new ArgumentException($"A boot session identity needs {Size} bytes.", nameof(destination));
        }

        // The length check above guarantees the write succeeds, so the result is discarded.
        _value.TryWriteBytes(destination, bigEndian: true, out _);
    }

    public static bool operator ==(BootSessionId left, BootSessionId right) => left.Equals(right);
    public static bool operator !=(BootSessionId left, BootSessionId right) => !left.Equals(right);
    public bool Equals(BootSessionId other) => _value.Equals(other._value);
    public override bool Equals(object? obj) => obj is BootSessionId other && Equals(other);
    public override int GetHashCode() => _value.GetHashCode();
    public override string ToString() => _value.ToString("D", CultureInfo.InvariantCulture);
}

public readonly record struct BusinessDayRange(
    DateOnly FirstBusinessDay,
    DateOnly LastBusinessDay,
    DateTimeOffset StartUtc,
    DateTimeOffset EndUtcExclusive)
{
    /// <summary>
    /// Example: a start at 08:00 and an exclusive end at 17:00 give nine hours.
    /// </summary>
    public TimeSpan Duration => EndUtcExclusive - StartUtc;

    /// <summary>
    /// EndUtcExclusive itself is outside, so two ranges that share a boundary never both contain
    /// that instant.
    /// </summary>
    public bool Contains(DateTimeOffset instant)
        => instant >= StartUtc && instant < EndUtcExclusive;
}
