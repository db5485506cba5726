/*
 * Sets the cart's customer at the counter along with the customer-group discount that applies to
 * them. It looks the customer and their group up in the stores before handing both to the cart.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Sales;

[EditionFeature(Feature.CustomerGroups)]
public sealed class CustomerGroupCounterEntry : ICartCustomerEntry
{
    private readonly SalesCart cart;
    private readonly ICustomerStore customers;
    private readonly ICustomerGroupStore groups;

    public CustomerGroupCounterEntry(
        SalesCart cart,
        ICustomerStore customers,
        ICustomerGroupStore groups)
    {
        ArgumentNullException.ThrowIfNull(cart);
        ArgumentNullException.ThrowIfNull(customers);
        ArgumentNullException.ThrowIfNull(groups);

        this.cart = cart;
        this.customers = customers;
        this.groups = groups;
    }

    public void SetCustomer(Guid customerUid, string displayName)
    {
        var discount = CustomerGroupDiscount.None;
        // An empty uid or a customer the store cannot find leaves the discount at None, and a
        // customer with no group passes a null group, which Of also turns into None.
        if (customerUid != Guid.Empty && customers.Find(customerUid) is { } customer)
            discount = CustomerGroupDiscounts.Of(customer,
                customer.GroupUid is { } groupUid ? groups.Find(groupUid) : null);

        // The cart is updated even when no customer was found, so it stores the given uid and
        // display name with a None discount.
        cart.SetCustomer(customerUid, displayName, discount);
    }
}
