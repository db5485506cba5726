/*
 * Bill pricing faults. None is zero and the default, and each of the other three names one fault.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

[EditionFeature(Feature.PurchaseBookkeeping)]
public enum BillPricingFault
{
    None = 0,
    UnknownLine = 1,
    Negative = 2,
    TotalInvalid = 3,
}
