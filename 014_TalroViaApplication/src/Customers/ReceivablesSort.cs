/*
 * Receivables orderings numbered from one, so default zero names neither.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Customers;

[EditionFeature(Feature.CustomerCredit)]
public enum ReceivablesSort
{
    LongestWait = 1,
    MostOverdue = 2,
}
