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
    /// Only Applied and LineRemoved count as a change; every other outcome, including the two discount
    /// refusals, leaves the cart as it was.
    /// </summary>
    public bool Changed => Outcome is CartOperationOutcome.Applied or CartOperationOutcome.LineRemoved;

    /// <summary>
    /// True only for the two refusals where the bill discount would be more than the edited lines
    /// leave to discount.
    /// </summary>
    public bool BillDiscountBlockedTheEdit =>
        Outcome is CartOperationOutcome.RefusedNothingDiscountable or CartOperationOutcome.RefusedDiscountExceedsBill;
}
