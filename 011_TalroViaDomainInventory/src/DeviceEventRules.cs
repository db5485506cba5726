using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Domain.Inventory;

// The decisions a consumer makes on a device-event turn.
//
// These live HERE so that every reader decides them over the same code.
[EditionFeature(Feature.InventoryManagement)]
public static class DeviceEventRules
{
    // A price change: the selling price or the minimum differs. A member never
    // set is absent, not a zero.
    public static bool PriceDiffers(Serial before, Serial after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // Money compares as nullable values, so a price that goes from unset to zero counts as a
        // change.
        return before.SellingPrice != after.SellingPrice || before.MinPrice != after.MinPrice;
    }

    // The condition, battery, cycles, note or facts differ.
    public static bool FactsDiffer(Serial before, Serial after)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // The note compares ordinally, so a change only in letter case counts as a change.
        return before.Condition != after.Condition
            || before.BatteryHealthPercent != after.BatteryHealthPercent
            || before.BatteryCycleCount != after.BatteryCycleCount
            || !string.Equals(before.ConditionNote, after.ConditionNote, StringComparison.Ordinal)
            || before.Facts != after.Facts;
    }
}
