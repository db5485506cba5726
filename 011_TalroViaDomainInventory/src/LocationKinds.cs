namespace TalroVia.Domain.Inventory;

/// <summary>The kinds of location, and what they say about accountability and sellability.</summary>
/// <remarks>
/// The two defaults below are not read from storage: they are computed from the kind.
/// </remarks>
public static class LocationKinds
{
  /// <summary>
  /// Enum.GetValues yields the members in ascending numeric order, which is declaration order only
  /// while the members are declared in rising numbers. The array is built once and handed out as a
  /// read-only list, so callers can iterate it but not change it.
  /// </summary>
  private static readonly LocationKind[] AllKinds = (LocationKind[])Enum.GetValues(typeof(LocationKind));

  /// <summary>The seven kinds, in declaration order.</summary>
  public static IReadOnlyList<LocationKind> All => AllKinds;

  /// <summary>A resource key for the kind's name, or for the declared-range error.</summary>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is outside the declared seven.</exception>
  public static string ResourceKeyOf(LocationKind kind) => "inventory.location-kind." + kind switch
  {
    LocationKind.ShopFloor => "shop-floor",
    LocationKind.Storeroom => "storeroom",
    LocationKind.Warehouse => "warehouse",
    LocationKind.InTransit => "in-transit",
    LocationKind.Damaged => "damaged",
    LocationKind.Quarantine => "quarantine",
    LocationKind.Virtual => "virtual",
    _ => throw Undeclared(kind),
  };

  /// <summary>Whether a location of this kind is an <i>accountable stock location</i> — whether a unit of stock can
  /// be physically in it.</summary>
  /// <remarks>
  /// Every declared kind holds stock. Being able to hold stock is not the same as being able to sell it — see
  /// <see cref="IsSellableByDefault"/>.
  /// </remarks>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is outside the declared seven.</exception>
  public static bool HoldsStock(LocationKind kind) => kind switch
  {
    LocationKind.ShopFloor or LocationKind.Storeroom or LocationKind.Warehouse or LocationKind.InTransit
      or LocationKind.Damaged or LocationKind.Quarantine or LocationKind.Virtual => true,
    _ => throw Undeclared(kind),
  };

  /// <summary>The <i>default</i> sellability of a kind.</summary>
  /// <remarks>
  /// Only the shop floor, the storeroom and the warehouse are sellable-from by default; the Quarantine never is.
  /// </remarks>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="kind"/> is outside the declared seven.</exception>
  public static bool IsSellableByDefault(LocationKind kind) => kind switch
  {
    LocationKind.ShopFloor or LocationKind.Storeroom or LocationKind.Warehouse => true,
    LocationKind.InTransit or LocationKind.Damaged or LocationKind.Quarantine or LocationKind.Virtual => false,
    _ => throw Undeclared(kind),
  };

  /// <summary>
  /// A stored kind, transcribed from the position of the member — but <b>only</b> one that is still declared.
  /// </summary>
  /// <remarks>
  /// A number this build does not declare is refused rather than guessed: an unknown kind might be a Shop Floor
  /// (sellable-from) or a Quarantine (not), so the gate fails <b>closed</b>.
  /// </remarks>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="stored"/> is not a kind this build declares.</exception>
  public static LocationKind FromStored(int stored) =>
    Enum.IsDefined(typeof(LocationKind), stored)
      ? (LocationKind)stored
      : throw new ArgumentOutOfRangeException(
          nameof(stored),
          stored,
          FormattableString.Invariant(
            $"location.kind {stored} is not a kind this build declares. It is refused rather than read as "
          )
              + "ShopFloor: a shop floor is sellable-from, and an unknown kind might be a quarantine (INV-LOC-001, INV-LOC-007)."
        );

  /// <summary>
  /// All three switches in this class share this error, so an undeclared kind fails in the same way
  /// wherever it is asked about. It should not fall through to a default answer about sellability
  /// or holding.
  /// </summary>
  private static ArgumentOutOfRangeException Undeclared(LocationKind kind) =>
    new(
      nameof(kind),
      kind,
      FormattableString.Invariant(
        $"LocationKind {(int)kind} is not a declared member. Migration 0007 constrains the column to 1-7 and this enumeration transcribes it."
      )
    );
}
