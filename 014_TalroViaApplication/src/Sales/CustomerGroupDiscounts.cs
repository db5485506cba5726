/*
 * Decides a customer's group discount, returning None unless every check on the customer and the
 * group passes.
 */
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

[EditionFeature(Feature.CustomerGroups)]
public static class CustomerGroupDiscounts
{
    public static CustomerGroupDiscount Of(Customer? customer, CustomerGroup? group)
    {
        if (customer is null || customer.IsWalkIn || customer.GroupUid is not { } groupUid)
            return CustomerGroupDiscount.None;

        // The group must be the one named by the customer's GroupUid and must not be archived, so
        // a stale or mismatched lookup gives None instead of another group's discount.
        if (group is null || group.Uid != groupUid || group.IsArchived)
            return CustomerGroupDiscount.None;

        return CustomerGroupDiscount.Of(group.Uid, group.Name, group.DiscountScaledPercentage);
    }
}
