using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Inventory;

/// <summary>
/// Local read helpers shared by the distribution stores.
/// </summary>
/// <remarks>
/// Kept out of the stores themselves: the platform stays separate from the distribution
/// features, so these are internal and nothing depends on them outside the assembly.
/// </remarks>
[EditionFeature(Feature.Distribution)]
internal static class DistributionReads
{
    /// <summary>
    /// The first value of <paramref name="list"/>, or zero when it is empty.
    /// </summary>
    /// <param name="list">The realised query result.</param>
    /// <returns>The first value, or zero.</returns>
    internal static long FirstOrZero(this IReadOnlyList<long> list)
        => list.Count > 0 ? list[index: 0] : 0L;
}
