using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// The IN_STOCK-only detail fields on a serial, validated in one place so every caller
/// checks them the same way. Pure; no state.
/// </summary>
public static class SerialDetails
{
    /// <summary>
    /// Limit in characters (string Length, UTF-16 units), not bytes.
    /// </summary>
    public const int MaxConditionNoteLength = 1000;

    /// <summary>First problem, priced-ness first. <see cref="SerialDetailsProblem.None"/> = nothing to complain about.</summary>
    public static SerialDetailsProblem Check(
        Money? sellingPrice, int? batteryHealthPercent, int? batteryCycleCount, string? conditionNote)
    {
        // Checks run in a fixed order and the first failure wins, so a negative price masks a bad
        // battery value. Null price passes: unpriced is allowed.
        if (sellingPrice is { ScaledUnits: < 0L }) return SerialDetailsProblem.NegativePrice;
        // Both bounds inclusive: 0 and 100 pass, 101 or -1 fail. Null means not recorded and
        // passes.
        if (batteryHealthPercent is < 0 or > 100)
            return SerialDetailsProblem.BatteryHealthOutOfRange;
        if (batteryCycleCount is < 0) return SerialDetailsProblem.NegativeCycleCount;
        // A null note counts as empty, so it never fails the length check.
        if ((conditionNote ?? string.Empty).Length > MaxConditionNoteLength)
            return SerialDetailsProblem.NoteTooLong;
        return SerialDetailsProblem.None;
    }
}
