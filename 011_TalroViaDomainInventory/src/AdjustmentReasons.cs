using System.Linq;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// Which reasons may carry a plain inventory adjustment.
///
/// This is the single set the write boundary, the cashier's entry screen and the sidebar's
/// rubbish ledger all read from. The boundary and the entry disagreed before: the entry offered
/// seven reasons while the boundary accepted any of the twenty-two, so a tick could type
/// <c>transfer_in</c> and the report would read it back as a reversal of a return. Two different
/// answers to "what may a cashier type" is exactly what this set exists to prevent.
/// </summary>
public static class AdjustmentReasons
{
    /// <summary>
    /// The order here is the order the entry screen shows, since Selectable returns this array as
    /// is.
    /// </summary>
    private static readonly MovementReason[] SelectableReasons =
    {
        MovementReason.Damage, MovementReason.LossOrTheft, MovementReason.ExpiryWriteOff,
        MovementReason.Found, MovementReason.OpeningStock, MovementReason.CountingError,
        MovementReason.InternalUse, MovementReason.Wastage, MovementReason.SampleOrTesting,
        MovementReason.Donation, MovementReason.StockCorrection,
    };

    /// <summary>
    /// Allowed is the selectable reasons plus four more. Permits reads this wider set, so those
    /// four pass the boundary but are never offered on the entry screen.
    /// </summary>
    private static readonly MovementReason[] Allowed = SelectableReasons.Concat(new[]
    {
        // The correction the old full-screen audit entered, made from the tile.
        MovementReason.CountAdjustment,
        // A plain adjustment may correct a purchase document; a new one may not (Permits…).
        MovementReason.PurchaseReceipt,
        // Both name stock the seller paid across a screen nothing yet composes. Changing one's
        // pound count moved the row and wrote $0 — shrinkage the reports cannot tell from theft.
        MovementReason.VariantChange, MovementReason.CostCorrection,
    }).ToArray();

    /// <summary>The reasons the entry offers, in the order it offers them.</summary>
    public static IReadOnlyList<MovementReason> Selectable => SelectableReasons;

    /// <summary>The same reasons as <see cref="Selectable" />, in the same order.</summary>
    public static IReadOnlyList<MovementReason> All => SelectableReasons;

    /// <summary>May <paramref name="reason" /> be written at all.</summary>
    public static bool Permits(MovementReason reason) => Allowed.Contains(reason);

    /// <summary>
    /// May <paramref name="reason" /> be chosen for a <b>new</b> document — as distinct
    /// from one being revised. Beyond what <see cref="Permits" /> refuses, only
    /// <see cref="MovementReason.PurchaseReceipt" /> is excluded.
    /// </summary>
    public static bool PermitsForNewDocument(MovementReason reason) =>
        reason != MovementReason.PurchaseReceipt && Permits(reason);

    /// <summary>
    /// Reasons that always need a second person, whatever the amount. Loss and theft is the one
    /// such reason; everything else is decided against the amount.
    /// </summary>
    public static bool AlwaysNeedsSecondPerson(MovementReason reason) =>
        reason == MovementReason.LossOrTheft;
}
