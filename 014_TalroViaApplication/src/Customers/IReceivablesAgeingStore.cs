/*
 * Reads receivables ageing for a request, under the CustomerCredit feature.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public interface IReceivablesAgeingStore
{
    ReceivablesAgeing Read(ReceivablesAgeingRequest request);
}
