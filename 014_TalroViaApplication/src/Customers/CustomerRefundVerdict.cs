/*
 * Outcomes of refunding customer credit or voiding such a refund, tagged with the CustomerCredit
 * feature; numbered one to twelve, so zero names none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public enum CustomerRefundVerdict
{
    Recorded = 1,
    UnknownCustomer = 2,
    AmountRequired = 3,
    NoCreditHeld = 4,
    ExceedsCredit = 5,
    DrawerCannotCover = 6,
    NeedsApproval = 7,
    NoNumberingSeries = 8,
    AccountRequired = 9,
    UnknownRefund = 10,
    ReasonRequired = 11,
    AlreadyVoided = 12,
}
