using TalroVia.Application.Settings;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

/// <summary>
/// The two decisions the order-type setting turns on in the bill panel, kept in one
/// place so that every caller agrees about either.
///
/// Only a restaurant has to answer the order type up front; every other business type is
/// left untouched - <see cref="RequiresChoiceBeforeItems"/> is what decides that.
/// </summary>
public static class FoodServiceOrderTypeRules
{
    /// <summary>
    /// Whether the order type has to be answered before an item can be added.
    ///
    /// A restaurant answers it up front. Any other business type never does.
    /// </summary>
    public static bool RequiresChoiceBeforeItems(BusinessType businessType) =>
        businessType == BusinessType.Restaurant;

    /// <summary>
    /// Whether an item may be added to the bill right now.
    ///
    /// False only while a restaurant has no order type. Any other business type, and a
    /// restaurant that has its order type chosen, always answers true.
    /// </summary>
    /// <param name="chosen">the order type chosen for this bill, or absent.</param>
    public static bool MayAddItems(BusinessType businessType, FoodServiceOrderType? chosen) =>
        !RequiresChoiceBeforeItems(businessType) || chosen is not null;
}
