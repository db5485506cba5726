using System.Buffers.Binary;
using System.Security.Cryptography;
using TalroVia.Core.Capabilities;

namespace TalroVia.Composition;

/// <summary>
/// The host's random source: a SplitMix64 sequence from a 64-bit seed, drawn from the operating
/// system's generator unless one is given, so a run can be repeated from its <see cref="Seed"/>.
/// </summary>
public sealed class SystemRandom : IRandom
{
    private readonly Lock gate = new();
    private ulong state;

    /// <summary>Seeds from the operating system's cryptographic generator.</summary>
    public SystemRandom()
        : this(BinaryPrimitives.ReadInt64LittleEndian(RandomNumberGenerator.GetBytes(sizeof(long))))
    {
    }

    /// <summary>Repeats the sequence of an earlier run.</summary>
    public SystemRandom(long seed)
    {
        Seed = seed;
        state = unchecked((ulong)seed);
    }

    /// <inheritdoc />
    public long Seed { get; }

    /// <inheritdoc />
    public int NextInt32(int minInclusive, int maxExclusive) => (int)NextInt64(minInclusive, maxExclusive);

    /// <inheritdoc />
    public long NextInt64(long minInclusive, long maxExclusive)
    {
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(minInclusive, maxExclusive);
        var range = unchecked((ulong)(maxExclusive - minInclusive));
        // Rejects the top partial block so every value in the range is equally likely.
        var limit = ulong.MaxValue - ulong.MaxValue % range;
        ulong draw;
        do draw = Next(); while (draw >= limit);
        return unchecked(minInclusive + (long)(draw % range));
    }

    /// <inheritdoc />
    public void NextBytes(Span<byte> destination)
    {
        Span<byte> block = stackalloc byte[sizeof(ulong)];
        for (var offset = 0; offset < destination.Length; offset += block.Length)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(block, Next());
            block[..Math.Min(block.Length, destination.Length - offset)].CopyTo(destination[offset..]);
        }
    }

    private ulong Next()
    {
        lock (gate)
        {
            var z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
