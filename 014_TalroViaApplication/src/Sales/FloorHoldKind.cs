namespace TalroVia.Application.Sales;

/// <summary>Which of the two held discounts a floor hold refers to.</summary>
public enum FloorHoldKind
{
    /// <summary>
    /// Numbered from 1, so an unset zero names neither discount.
    /// </summary>
    LineDiscount = 1,
    BillDiscount = 2,
}
