using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// What a cashier asks of one line's discount.
/// </summary>
/// <param name="LineId">The line whose discount changes.</param>
/// <param name="Discount">The discount to set on the line.</param>
/// <param name="PercentageScaledUnits">
/// What the cashier typed for a percentage, scaled; checked against the permission cap.
/// </param>
/// <param name="ApprovedBy">The sign-off behind this line, when one was given.</param>
/// <param name="BelowMinimumApprovedBy">
/// The override behind a reduction below the line's minimum price.
/// </param>
/// <param name="HoldAtMinimum">
/// The cashier's answer to a price that would cross the minimum: hold it there instead.
/// </param>
public readonly record struct LineDiscountRequest(
    long LineId,
    ManualDiscount Discount,
    long PercentageScaledUnits,
    Guid? ApprovedBy = null,
    Guid? BelowMinimumApprovedBy = null,
    bool HoldAtMinimum = false);
