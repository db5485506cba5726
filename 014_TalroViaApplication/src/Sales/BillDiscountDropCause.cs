namespace TalroVia.Application.Sales;

/// <summary>
/// Why a percentage-priced bill discount could not keep its configured fraction.
/// </summary>
public enum BillDiscountDropCause
{
    /// <summary>
    /// A line the percentage was priced over was removed outright.
    /// </summary>
    LineRemoved = 1,

    /// <summary>
    /// A priceable line had its quantity lowered, changing the principal it was priced over.
    /// </summary>
    QuantityLowered = 2,
}
