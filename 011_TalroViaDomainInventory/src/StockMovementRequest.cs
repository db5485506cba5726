using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Domain.Inventory;

/// <summary>
/// What the floor did, before the floor has been given the two answers it must not be
/// allowed to supply: <b>which price</b> this stock earned (a favourable quote wins
/// and a void that lost the cost must land on the surplus row), and
/// <b>whether the dose was in hand or on tap</b> (the two cost methods then part company).
/// It does not carry a posting sequence for the same reason — the ledger owns
/// <c>SP_AllocatePostingSequence</c>, a counter that is inside the posting transaction, and
/// every other request gets it before it is written.
/// </summary>
public sealed record StockMovementRequest(
    Guid ProductUid,
    Guid LocationUid,
    Quantity Quantity,
    MovementDirection Direction,
    MovementReason Reason,
    StockSourceType SourceType,
    Guid SourceUid,
    Money? UnitCost = null,
    Money? FallbackUnitCost = null,
    Guid? CorrectsUid = null,
    Guid? BatchUid = null,
    Guid? SerialUid = null,
    Money? ExactCostEffect = null,
    Guid? TransferPairKey = null,
    // The value the buyer ruled must sink on the return itself (Counter's AMENDED path):
    // the value of the goods that left, not the price they carried. The post-time basis
    // already prices the sink PROPORTIONAL to stock on hand at the rung, and that
    // apportionment IS the seller's rule while there is no other law — but stock that has
    // leapt since the sale has been assessed at its cheaper current cost, so the proportion
    // reaches for stock that never bore the hit and the books break.
    // When an operator who HOLDS override_pricing keys the sink, they are asserting the
    // value; this carries THAT assertion on the receipt that walks this ledger, with the
    // eventual reautha attaching on top.
    // The derived basis has no improper branch (cash_default), so the value can only be
    // refused by the financial-allocation law (return_sink_exceeds_financial_loss), which
    // is the one place it may conflict.
    Money? ExactReceiptValue = null)
{
    /// <summary>
    /// A transfer is two ledger movements under one <see cref="TransferPairKey"/> — one
    /// negative out of the source location (<c>reason_code = 7</c>) and one positive into
    /// the destination (<c>reason_code = 8</c>).
    /// </summary>
    /// <remarks>
    /// Both legs share one quantity: what comes off the warehouse shelf is what goes on the
    /// van, and a count taken in between is a different movement posted later.
    /// The pair is one atomic posting — inventory_transfers owns its own transaction,
    /// so no half-transfer is ever observable there. The
    /// ledger's transaction does not span the call, hence the handler holds both entries
    /// under one <c>SP_POST_LOCK</c> per location and commits them together.
    /// </remarks>
    public static (StockMovementRequest From, StockMovementRequest To) TransferPair(
        Guid productUid,
        Guid fromLocationUid,
        Guid toLocationUid,
        Quantity quantity,
        Guid sourceUid,
        Guid pairKey,
        Guid? batchUid = null)
    {
        // This check runs before the quantity check, so a same-location pair is refused even when
        // its quantity is also invalid.
        if (fromLocationUid == toLocationUid)
            throw new ArgumentException(
                "A transfer moves stock between two locations (INV-TRF-001). A pair with one " +
                "location on both sides sums to zero and reconciles perfectly, so nothing " +
                "downstream could tell it from a real transfer.", nameof(toLocationUid));
        // An unspecified quantity is refused, and so are zero and any negative quantity. A zero
        // quantity would give two legs that move nothing. The direction of each leg carries the
        // sign, so the quantity is always a magnitude.
        if (!quantity.IsSpecified || quantity.ScaledUnits <= 0L)
            throw new ArgumentException(
                "A transfer line is how much was put on the van, so it is a positive magnitude " +
                "(INV-TRF-002).", nameof(quantity));

        // The two legs differ only in location, direction and reason. Product, quantity, source,
        // batch and pair key are identical, which is what lets the pair be matched and reconciled.
        var from = new StockMovementRequest(
            productUid, fromLocationUid, quantity, MovementDirection.Decrease,
            MovementReason.TransferOut, StockSourceType.Transfer, sourceUid,
            BatchUid: batchUid, TransferPairKey: pairKey);

        var to = new StockMovementRequest(
            productUid, toLocationUid, quantity, MovementDirection.Increase,
            MovementReason.TransferIn, StockSourceType.Transfer, sourceUid,
            BatchUid: batchUid, TransferPairKey: pairKey);

        // Both legs are returned together, and neither is posted here. Committing them as one unit
        // is left to the caller.
        return (from, to);
    }

    // An entry that corrects another takes its direction from the entry it reverses, whatever
    // reason the void carries, so only a fresh movement is checked.
    private readonly bool _directionMatchesReason = CorrectsUid is not null || RequireDirectionMatchesReason(Reason, Direction);

    // The reason's direction is part of its meaning and survives into every report that
    // groups by reason. A request that asks for two genuinely different things at once is
    // refused here rather than carried on the ledger for years as exactly that.
    private static bool RequireDirectionMatchesReason(MovementReason Reason, MovementDirection Direction)
    {
        // Correction and VoidReversal take their direction from the entry they reverse, so no
        // fixed direction can be checked for them here.
        if (MovementReasons.RequiresCorrectedEntry(Reason)) return true;

        MovementDirection reasonDirection = MovementReasons.DirectionOf(Reason);
        // A reason whose direction is Either accepts both In and Out. Any other reason must match
        // the requested direction exactly.
        if (reasonDirection != MovementDirection.Either && reasonDirection != Direction)
        {
            // The message names both directions in lower case, for example "stock out" against
            // "in", so the conflict can be read without the enum source.
            throw new ArgumentException(
                $"MovementReason.{Reason} is a stock {reasonDirection.ToString().ToLowerInvariant()} " +
                $"and this request is a {Direction.ToString().ToLowerInvariant()}. A movement that " +
                "contradicts its own reason is unreadable on INV-LDG-006's report and unmodifiable " +
                "once written; a genuine reversal carries MovementReason.Correction or " +
                "VoidReversal and the entry it corrects (INV-LDG-004).",
                nameof(Direction));
        }
        return true;
    }

    /// <summary>
    /// The mirror image of an entry, linked back to it (<c>corrects_uid</c>
    /// references the movement this one reverses, and is otherwise null).
    /// </summary>
    public static StockMovementRequest Compensating(
        StockLedgerEntry original,
        MovementReason reason,
        StockSourceType sourceType,
        Guid sourceUid)
    {
        // A null original is refused before the reason is checked.
        ArgumentNullException.ThrowIfNull(original);

        // Only reasons that must link to an original are accepted. This ensures CorrectsUid is set
        // only when the reason calls for it.
        if (!MovementReasons.RequiresCorrectedEntry(reason))
            throw new ArgumentException(
                $"MovementReason.{reason} does not link to an original, so it cannot be a " +
                "compensating entry. Use VoidReversal or Correction (INV-LDG-004).",
                nameof(reason));

        // A negative delta means the original took stock out, so the reversal brings the same
        // magnitude back in, with its cost effect negated exactly. For example, an original of -3
        // units costing -12.00 gives +3 units In with a cost effect of +12.00. An inbound original
        // keeps its positive magnitude, goes Out, and carries no exact cost, so its cost is priced
        // when it is posted.
        bool wasDelivery = original.QuantityDelta.IsNegative;
        // Lot to lot, serial to serial: the compensating entry must consume its own lot's
        // inventory position, and the pairing is what makes the cost invertible.
        return new StockMovementRequest(
            original.ProductUid,
            original.LocationUid,
            wasDelivery ? -original.QuantityDelta : original.QuantityDelta,
            wasDelivery ? MovementDirection.Increase : MovementDirection.Decrease,
            reason,
            sourceType,
            sourceUid,
            CorrectsUid: original.Uid,
            BatchUid: original.BatchUid,
            SerialUid: original.SerialUid,
            ExactCostEffect: wasDelivery ? -original.CostEffect : null);
    }
}
