/*
 * Injectable random source exposing its Seed; integer upper bounds are exclusive.
 */
namespace TalroVia.Core.Capabilities;

public interface IRandom
{
    long Seed { get; }

    int NextInt32(int minInclusive, int maxExclusive);

    long NextInt64(long minInclusive, long maxExclusive);

    void NextBytes(Span<byte> destination);
}
