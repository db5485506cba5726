/*
 * Reads one register session's totals in a given currency.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Payments;

public interface ISessionTotalsQuery
{
    SessionTotals Read(Guid sessionUid, Currency currency);
}
