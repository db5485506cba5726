using TalroVia.Application.Inventory;
using TalroVia.Core.Editions;
using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The grouping shared for the lines a stock receipt posts: devices share a line
/// when they share the product, the cost per unit and the order line they attach to.
/// </summary>
[EditionFeature(Feature.Pos)]
internal static class DeviceCostLines
{
    /// <summary>
    /// Marks a group with no known cost; long.MinValue is used so it cannot clash with a real cost
    /// per unit.
    /// </summary>
    internal const long NoCost = long.MinValue;

    /// <summary>What a group is keyed by: the product, the cost per unit and the order line, or none.</summary>
    internal readonly record struct Key(
        Guid Product,
        long CostUnits,
        Guid? OrderLine);

    /// <summary>
    /// The index of the group keyed by <paramref name="key"/>, creating a fresh
    /// line from <paramref name="make"/> where the key has no group yet.
    /// </summary>
    internal static int IndexOf<TLine>(List<TLine> lines, Dictionary<Key, int> at, Key key,
        Func<TLine> make)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(at);
        ArgumentNullException.ThrowIfNull(make);

        // Devices with the same product, cost and order line land in one line; two with different
        // order lines stay apart even at the same cost.
        if (at.TryGetValue(key, out var index))
        {
            return index;
        }

        // The new index is taken before the add, so it equals the position the made line will
        // occupy; lines and at must be built only through this method to stay in step.
        index = lines.Count;
        at[key] = index;
        lines.Add(make());
        return index;
    }
}
