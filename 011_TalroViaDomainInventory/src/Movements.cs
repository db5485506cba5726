using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>Why a stock movement happened.</summary>
[EditionFeature(Feature.Inventory)]
public enum MovementReason
{
  /// <summary>The quantity on hand at rollout.</summary>
  OpeningStock = 1,

  /// <summary>Stock given out against a Sale.</summary>
  Sale = 2,

  /// <summary>Stock coming back on a sale return.</summary>
  SaleReturn = 3,

  /// <summary>The reversal of a voided document's movement.</summary>
  VoidReversal = 4,

  /// <summary>Stock received on a supplier Purchase.</summary>
  PurchaseReceipt = 5,

  /// <summary>A Purchase being returned to the supplier.</summary>
  PurchaseReturn = 6,

  /// <summary>Stock leaving one location for another: the decrement at the source.</summary>
  TransferOut = 7,

  /// <summary>Stock arriving for a transfer: the increment at the destination.</summary>
  TransferIn = 8,

  /// <summary>A transfer that arrived short: the difference between the issue and what arrived.</summary>
  TransferLoss = 9,

  /// <summary>A count reconciliation's result.</summary>
  CountAdjustment = 10,

  /// <summary>Stock written off as damaged.</summary>
  Damage = 11,

  /// <summary>Stock unaccountable: loss or theft.</summary>
  LossOrTheft = 12,

  /// <summary>Stock written off as expired.</summary>
  ExpiryWriteOff = 13,

  /// <summary>Stock consumed by use rather than by a sale — spoilage or wastage.</summary>
  Wastage = 14,

  /// <summary>Stock consumed by the shop itself.</summary>
  InternalUse = 15,

  /// <summary>Stock found where no unit was expected.</summary>
  Found = 16,

  /// <summary>A correction of an earlier movement.</summary>
  Correction = 17,

  /// <summary>An assembly's component consumption.</summary>
  AssemblyConsume = 18,

  /// <summary>An assembly's finished whole.</summary>
  AssemblyProduce = 19,

  /// <summary>A customer exchange.</summary>
  CustomerExchange = 20,

  /// <summary>Stock taken out of the sellable pool to test or demonstrate it.</summary>
  SampleOrTesting = 21,

  /// <summary>Stock given away, never sold.</summary>
  Donation = 22,

  /// <summary>A correction of a count that was wrong as to counting.</summary>
  CountingError = 23,

  /// <summary>A stock correction in either direction.</summary>
  StockCorrection = 24,

  /// <summary>A change of variant while stock remains in it.</summary>
  VariantChange = 25,

  /// <summary>Corrects a historical cost basis without changing a current quantity.</summary>
  CostCorrection = 26,
}

/// <summary>Which way a movement with this reason changes a quantity on hand — the reconstruction scopes.</summary>
public enum MovementDirection
{
  /// <summary>The reason as such adds to stock on hand — an inflow.</summary>
  Increase = 1,

  /// <summary>The reason as such takes from stock on hand — an outflow.</summary>
  Decrease = 2,

  /// <summary>The reason names either direction, and the movement itself carries the sign.</summary>
  Either = 3,
}

/// <summary>
/// What each movement reason does: its resource key, its direction, and whether it posts its own financial legs.
/// </summary>
public static class MovementReasons
{
  /// <summary>
  /// This relies on Enum.GetValues returning the members in ascending numeric order. It is
  /// declaration order because the reasons are numbered 1 to 26 in sequence. A new reason must take
  /// the next number to keep that true.
  /// </summary>
  private static readonly MovementReason[] AllReasons = (MovementReason[])Enum.GetValues(typeof(MovementReason));

  /// <summary>
  /// Whether a movement with this reason posts the money with it — and so whether the posting layer must not post
  /// another set.
  /// </summary>
  /// <exception cref="ArgumentOutOfRangeException"><paramref name="reason"/> is not a declared member.</exception>
  public static bool PostsItsOwnFinancialLegs(MovementReason reason) => reason switch
  {
    MovementReason.OpeningStock => true,
    MovementReason.CountAdjustment or MovementReason.Damage or MovementReason.LossOrTheft
      or MovementReason.ExpiryWriteOff or MovementReason.Wastage or MovementReason.InternalUse
      or MovementReason.Found or MovementReason.Correction => true,
    MovementReason.SampleOrTesting or MovementReason.Donation or MovementReason.CountingError
      or MovementReason.StockCorrection => true,
    MovementReason.TransferLoss => true,
    MovementReason.Sale or MovementReason.SaleReturn or MovementReason.VoidReversal
      or MovementReason.PurchaseReceipt or MovementReason.PurchaseReturn or MovementReason.CustomerExchange => false,
    MovementReason.TransferOut or MovementReason.TransferIn => false,
    MovementReason.VariantChange => false,
    MovementReason.CostCorrection => true,
    MovementReason.AssemblyConsume or MovementReason.AssemblyProduce => false,
    _ => throw new ArgumentOutOfRangeException(
      nameof(reason),
      reason,
      "A movement reason must say whether it posts its own financial legs (O184). Falling through would give it a "
        + "stock movement with no financial effect and nothing saying so."
    ),
  };

  /// <summary>The reason set, in declaration order.</summary>
  public static IReadOnlyList<MovementReason> All => AllReasons;

  /// <summary>A resource key for the reason's name, or for the declared-range error.</summary>
  public static string ResourceKeyOf(MovementReason reason) => "inventory.reason." + reason switch
  {
    MovementReason.OpeningStock => "opening-stock",
    MovementReason.Sale => "sale",
    MovementReason.SaleReturn => "sale-return",
    MovementReason.VoidReversal => "void-reversal",
    MovementReason.PurchaseReceipt => "purchase-receipt",
    MovementReason.PurchaseReturn => "purchase-return",
    MovementReason.TransferOut => "transfer-out",
    MovementReason.TransferIn => "transfer-in",
    MovementReason.TransferLoss => "transfer-loss",
    MovementReason.CountAdjustment => "count-adjustment",
    MovementReason.Damage => "damage",
    MovementReason.LossOrTheft => "loss-or-theft",
    MovementReason.ExpiryWriteOff => "expiry-write-off",
    MovementReason.Wastage => "wastage",
    MovementReason.InternalUse => "internal-use",
    MovementReason.Found => "found",
    MovementReason.Correction => "correction",
    MovementReason.AssemblyConsume => "assembly-consume",
    MovementReason.AssemblyProduce => "assembly-produce",
    MovementReason.CustomerExchange => "customer-exchange",
    MovementReason.SampleOrTesting => "sample-or-testing",
    MovementReason.Donation => "donation",
    MovementReason.CountingError => "counting-error",
    MovementReason.StockCorrection => "stock-correction",
    MovementReason.VariantChange => "variant-change",
    MovementReason.CostCorrection => "cost-correction",
    _ => throw Undeclared(reason),
  };

  /// <summary>The direction a movement with this reason changes a quantity on hand.</summary>
  public static MovementDirection DirectionOf(MovementReason reason) => reason switch
  {
    MovementReason.OpeningStock or MovementReason.SaleReturn or MovementReason.VoidReversal
      or MovementReason.PurchaseReceipt
      or MovementReason.TransferIn or MovementReason.Found or MovementReason.AssemblyProduce =>
      MovementDirection.Increase,
    MovementReason.Sale or MovementReason.PurchaseReturn or MovementReason.TransferOut
      or MovementReason.TransferLoss
      or MovementReason.Damage or MovementReason.LossOrTheft or MovementReason.ExpiryWriteOff
      or MovementReason.Wastage
      or MovementReason.InternalUse or MovementReason.AssemblyConsume or MovementReason.SampleOrTesting
      or MovementReason.Donation =>
      MovementDirection.Decrease,
    // These reasons leave the sign to the movement itself.
    MovementReason.CountAdjustment or MovementReason.Correction or MovementReason.CustomerExchange
      or MovementReason.CountingError or MovementReason.StockCorrection or MovementReason.VariantChange
      or MovementReason.CostCorrection =>
      MovementDirection.Either,
    _ => throw Undeclared(reason),
  };

  /// <summary>
  /// Whether a movement with this reason must name the specific prior movement it corrects.
  /// </summary>
  public static bool RequiresCorrectedEntry(MovementReason reason) =>
    reason is MovementReason.VoidReversal or MovementReason.Correction;

  /// <summary>
  /// ResourceKeyOf and DirectionOf share this error, so a member added without an arm in each
  /// throws here rather than getting no key or no direction. PostsItsOwnFinancialLegs has its own
  /// message for the same case. RequiresCorrectedEntry has no such arm and answers false for any
  /// reason it does not list.
  /// </summary>
  private static ArgumentOutOfRangeException Undeclared(MovementReason reason) =>
    new(
      nameof(reason),
      reason,
      FormattableString.Invariant(
        $"MovementReason {(int)reason} is not a declared member. INV-LDG-003's set is extensible, and extending it "
      )
          + "means adding the member here, its resource key and its direction together -- a reason with no direction "
          + "cannot appear in INV-LDG-007's reconstruction."
    );
}
