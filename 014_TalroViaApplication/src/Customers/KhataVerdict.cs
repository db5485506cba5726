/*
 * Outcomes of a khata change under CustomerCredit, numbered one to five.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public enum KhataVerdict
{
    Applied = 1,
    UnknownCustomer = 2,
    ReasonRequired = 3,
    AmountRequired = 4,
    OpeningBalanceAlreadySet = 5,
}
