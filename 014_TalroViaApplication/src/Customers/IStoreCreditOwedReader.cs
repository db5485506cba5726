/*
 * Reads the store credit owed report; tagged with the StoreCreditVouchers feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.StoreCreditVouchers)]
public interface IStoreCreditOwedReader
{
    StoreCreditOwedReport Read();
}
