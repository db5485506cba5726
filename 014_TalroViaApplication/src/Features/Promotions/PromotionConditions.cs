using System.Collections.ObjectModel;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;

namespace TalroVia.Application.Features.Promotions;

/// <summary>The condition list of a sale-price promotion: which item conditions a line may carry to take the discount.
/// Persisted as a mask: bit position <c>condition - 1</c> for each <see cref="DeviceCondition"/> a line may carry, <c>0</c> for "any condition".</summary>
[EditionFeature(Feature.PromotionEngine)]
public static class PromotionConditions
{
    /// <summary>The mask with every condition set; it means the same as "any condition", so <see cref="Of"/> saves it as <c>0</c>.</summary>
    public const int Every = 0b1111;

    /// <summary>Every condition a line may carry, in mask order.</summary>
    public static IReadOnlyList<DeviceCondition> All { get; } = Enum.GetValues<DeviceCondition>();

    /// <summary>The mask a set of conditions saves as; the full set saves as <c>0</c>. THROWS <see cref="ArgumentNullException"/> when <paramref name="conditions"/> is <c>null</c>.</summary>
    /// <param name="conditions">The conditions a line may carry.</param>
    /// <returns>The bit-per-condition mask value.</returns>
    public static int Of(IEnumerable<DeviceCondition> conditions)
    {
        ArgumentNullException.ThrowIfNull(conditions);
        int mask = 0;
        foreach (DeviceCondition condition in conditions)
        {
            mask |= BitOf(condition);
        }

        // Bits outside Every are cut away. Example: conditions with values 1 and 3 give 0b0101 =
        // 5; all four give 0b1111, which saves as 0.
        return mask is Every ? 0 : mask & Every;
    }

    /// <summary>The conditions a saved mask admits, in mask order — empty for the "any condition" zero.</summary>
    /// <param name="mask">The saved mask.</param>
    /// <returns>The admitted conditions.</returns>
    public static IReadOnlyList<DeviceCondition> Named(int mask)
    {
        var named = new List<DeviceCondition>();
        // A mask of 0 names nothing, so "any condition" reads back as an empty list, not as every
        // condition.
        named.AddRange(All.Where(condition => (mask & BitOf(condition)) != 0));
        return new ReadOnlyCollection<DeviceCondition>(named);
    }

    /// <summary>Whether a mask admits a line's item condition: "any condition" admits every line; otherwise the line's condition must be one the mask names,
    /// a line without a condition counting as <see cref="DeviceCondition.NewSealed"/>.</summary>
    /// <param name="mask">The rule's mask.</param>
    /// <param name="condition">The line's carried condition, or <c>null</c> for a line without one.</param>
    /// <returns>Whether the rule applies to the line.</returns>
    public static bool Admits(int mask, DeviceCondition? condition)
    {
        // Only the low four bits count; a mask with only higher bits set is treated as "any
        // condition".
        return (mask & Every) == 0 || (mask & BitOf(condition ?? DeviceCondition.NewSealed)) != 0;
    }

    /// <summary>Whether two masks could admit the same condition — "any condition" overlaps everything, including another "any condition"; otherwise two masks
    /// overlap when they name a common condition.</summary>
    /// <param name="first">The first rule's mask.</param>
    /// <param name="second">The second rule's mask.</param>
    /// <returns>Whether some condition is admitted by both masks.</returns>
    public static bool Overlap(int first, int second)
    {
        // Example: 0b0011 and 0b0110 overlap on bit 1; 0b0001 and 0b0010 do not; 0 overlaps with
        // any mask.
        return (first & Every) == 0 || (second & Every) == 0 || (first & second & Every) != 0;
    }

    /// <summary>The mask bit of one condition (<c>condition - 1</c>).</summary>
    /// <param name="condition">The condition.</param>
    /// <returns>Its mask bit.</returns>
    private static int BitOf(DeviceCondition condition)
    {
        // Condition values are taken to start at 1. Condition 1 maps to bit 0 and condition 4 to
        // bit 3, the top bit of Every.
        return 1 << ((int)condition - 1);
    }
}
