using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The order type of the bill being sent, without binding the caller to the bill itself.
///
/// <c>null</c> means the setting is off for this bill.
/// </summary>
public interface IFoodServiceOrderTypeAware
{
    /// <summary>DINE-IN, TAKEAWAY or DELIVERY - <c>null</c> when order types are off.</summary>
    FoodServiceOrderType? OrderType { get; }
}
