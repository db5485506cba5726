namespace TalroVia.Application.Sales;

using System.Collections.Generic;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;

// The result every cart operation gives back: what happened (the outcome),
// the line, what the register would permit, and the breakdown of what is on
// the shelf, alongside the available quantity.
public readonly record struct CartOperationResult(
    CartOperationOutcome Outcome,
    long LineId = 0,
    int PermittedDecimalPlaces = 0,
    Quantity? AvailableQuantity = null,
    Quantity? RequiredQuantity = null,
    PackBreakdownResult? AvailableBreakdown = null,
    MrpNotice? Mrp = null,
    IReadOnlyList<MrpCappedLine>? Lowered = null,
    BillDiscountDropped? BillDiscountDropped = null,
    BelowMinimumNotice? BelowMinimum = null,
    MinimumPriceNotice? PriceHeld = null,
    IReadOnlyList<FloorHold>? FloorHolds = null)
{
    /// <summary>
    /// Only Added and Updated count as a change; every other outcome, including the two discount
    /// refusals, leaves the cart as it was.
    /// </summary>
    public bool Changed => Outcome is CartOperationOutcome.Added or CartOperationOutcome.Updated;

    /// <summary>
    /// True only for the two refusals where a bill discount would push a line below its floor or
    /// minimum price.
    /// </summary>
    public bool BillDiscountBlockedTheEdit =>
        Outcome is CartOperationOutcome.DiscountExceedsProductFloor or CartOperationOutcome.DiscountBelowMinimum;
}
