namespace TalroVia.Domain.Inventory;

/// <summary>Whether a serial state is a holding one — whether the shop holds a unit in it.</summary>
/// <remarks>
/// The held set is computed once from the enumeration and consulted through here, rather than each caller holding
/// its own list.
/// </remarks>
public static class SerialStateRules
{
  /// <summary>The fates that hold a unit, computed once from the enumeration.</summary>
  public static IReadOnlyList<SerialState> Held { get; } = [.. Enum.GetValues<SerialState>().Where(IsHeld)];

  /// <summary>
  /// Whether this fate holds the unit — <c>InStock</c>, <c>ToCheck</c>, <c>InRepair</c> or <c>WithSupplier</c>.
  /// </summary>
  public static bool IsHeld(SerialState state) =>
    state switch
    {
      SerialState.InStock or SerialState.ToCheck or SerialState.InRepair or SerialState.WithSupplier => true,
      SerialState.Sold or SerialState.WrittenOff or SerialState.ReturnedToSupplier => false,
      _ => throw new ArgumentOutOfRangeException(
        nameof(state),
        state,
        "A serial state must say whether the shop holds the unit (INV-VAL-013). Falling through would leave its "
          + "cost in no sum."
      ),
    };
}
