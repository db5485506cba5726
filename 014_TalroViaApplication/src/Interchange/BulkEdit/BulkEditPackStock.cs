using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// A split of one pile of stock into whole packs plus a loose remainder - the answer to &quot;I moved
/// 40 ten-packs and 21 loose&quot;.
/// </summary>
/// <param name="Counts">How many of each pack size, parallel to the sizes the caller passed.</param>
/// <param name="LooseScaled">What is left over, in base units scaled by <see cref="BulkEditPackStock.Scale"/>.</param>
[EditionFeature(Feature.BulkEditing)]
public sealed record BulkEditPackSplit(IReadOnlyList<long> Counts, long LooseScaled);

/// <summary>
/// The pure arithmetic behind pack size. A distributor has sixty ways to receive the same box: as
/// forty ten-packs, eight five-packs, three hundred each, or one pallet. The <c>Pack</c> column says
/// which one and the count says how many - and to take stock or count a line you need the number in a
/// single unit you can add, subtract and sell from.
/// </summary>
/// <remarks>
/// Sizes are base-unit factors throughout: a pack's size is its factor divided by the factor of
/// the root unit it stacks inside of. <see cref="Unit.FactorToBase"/> is how much of that unit one of this
/// one holds - defined but nothing this codebase decided. All quantities are scaled
/// (<see cref="Scale"/>), so fractions of a unit survive.
/// </remarks>
[EditionFeature(Feature.BulkEditing)]
public static class BulkEditPackStock
{
    /// <summary>Scaled quantities are counts scaled by a million.</summary>
    private const long Scale = 1_000_000;

    /// <summary>The one unit a count is stored in.</summary>
    public static Unit CountUnit { get; } = Unit.CreateBase("count", 0);

    /// <summary>
    /// The size of a pack in the root unit it stacks inside of. False when the pack's parent is not the
    /// product's root - that is a unit of another dimension that only has a converter from the product,
    /// and no honest size can be derived from it.
    /// </summary>
    public static bool TryRootSize(long packFactor, long unitFactorToBase, out long rootSize)
    {
        rootSize = 0;
        // A factor below 1 cannot name a root, so the size stays 0.
        if (unitFactorToBase < 1) return false;

        // A factor of exactly 1 means the unit is its own root, so no derived unit is built.
        var unit = unitFactorToBase == 1
            ? Unit.CreateBase("unit", 0)
            : Unit.CreateDerived("unit", 0, Unit.CreateBase("root", 0), unitFactorToBase);

        return PackLevel.IsValidFactor(packFactor) && PackLevel.TryGetRootFactor(packFactor, unit, out rootSize);
    }

    /// <summary>Sum of counts times sizes plus the loose remainder, in base units scaled by <see cref="Scale"/>.</summary>
    public static bool TryTotal(IReadOnlyList<long> sizes, IReadOnlyList<long> counts,
        long looseScaled, out long totalScaled)
    {
        ArgumentNullException.ThrowIfNull(sizes);
        ArgumentNullException.ThrowIfNull(counts);

        totalScaled = 0;
        // Counts must line up one to one with sizes, and a negative remainder is refused rather
        // than subtracted.
        if (sizes.Count != counts.Count || looseScaled < 0) return false;

        try
        {
            var sum = looseScaled;
            for (var i = 0; i < counts.Count; i++)
            {
                // A zero size is allowed only with a zero count, so an unsized pack that nobody
                // counted does not refuse the whole total.
                if (counts[i] < 0 || (counts[i] > 0 && sizes[i] < 1)) return false;
                // Both the multiplication and the addition run in the checked context, so an
                // overflow anywhere returns false instead of wrapping. Example: 40 packs of 10
                // plus 21 loose is 421,000,000.
                sum = checked(sum + (counts[i] * sizes[i] * Scale));
            }
            totalScaled = sum;
            return true;
        }
        catch (OverflowException) { return false; }
    }

    /// <summary>
    /// How many of each pack a pile fills, biggest first, and what is left loose. There is one right
    /// answer: a receiver keys the count of <c>Pack</c>, so 23 of a twelve-pack and a four-pack is
    /// 1 and 11, not 0 and 23.
    /// </summary>
    public static BulkEditPackSplit Split(long totalScaled, IReadOnlyList<long> sizes)
    {
        ArgumentNullException.ThrowIfNull(sizes);

        var counts = new long[sizes.Count];
        // A zero or negative total fills no pack: every count stays 0 and the whole total is
        // handed back as the loose remainder, sign included.
        if (totalScaled <= 0) return new(counts, totalScaled);

        var remaining = totalScaled;
        // Sizes below 1 are never packs and keep a count of 0; equal sizes keep their input order,
        // so only the first of a tie is ever filled.
        var biggestOrder = Enumerable.Range(0, sizes.Count)
            .Where(each => sizes[each] >= 1)
            .OrderByDescending(each => sizes[each])
            .ThenBy(each => each);

        foreach (var index in biggestOrder)
        {
            long fitsScaled;
            try { fitsScaled = checked(sizes[index] * Scale); }
            catch (OverflowException) { continue; }

            // Example: a total of 23,000,000 with sizes 12 and 4 gives 1 twelve-pack, then 2
            // four-packs, leaving 3,000,000 loose.
            var count = remaining / fitsScaled;
            if (count == 0) continue;
            counts[index] = count;
            remaining -= count * fitsScaled;
        }

        return new(counts, remaining);
    }

    /// <summary>
    /// The size of every distinct pack the rows name, in their order of appearance - one value per
    /// <c>Pack</c>, which is the key a pack level is matched on. A pack whose parent cannot be named
    /// exactly is <c>0</c>: data the operator has to read, never one derived here.
    /// </summary>
    public static long[] RootSizes(IReadOnlyList<BulkEditPackFact> packs, long unitFactorToBase,
        Func<BulkEditPackFact, long>? factorOf = null)
    {
        ArgumentNullException.ThrowIfNull(packs);

        var sizes = new long[packs.Count];
        for (var i = 0; i < packs.Count; i++)
            sizes[i] = TryRootSize(factorOf is not null ? factorOf(packs[i]) : packs[i].Factor,
                unitFactorToBase, out var size) ? size : 0;
        return sizes;
    }

    /// <summary>A whole count as a value a pile kind can hold.</summary>
    public static BulkEditValue ValueOfCount(long count)
    {
        // A count too large to scale becomes an empty quantity rather than throwing.
        try { return BulkEditValue.OfQuantity(Quantity.FromScaledUnits(checked(count * Scale), CountUnit)); }
        catch (OverflowException) { return BulkEditValue.OfQuantity(null); }
    }

    /// <summary>A count value back as a whole count; null when it is not one - empty, or in other units.</summary>
    public static long? CountOf(BulkEditValue? value)
        => value?.Quantity is { IsSpecified: true } quantity && quantity.ScaledUnits % Scale == 0
            ? quantity.ScaledUnits / Scale
            : null;
}
