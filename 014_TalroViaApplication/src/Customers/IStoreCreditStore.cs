/*
 * Store credit reads per customer: balance as Money, a breakdown, limited history, and single
 * issues by document number or uid.
 */
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Customers;

public interface IStoreCreditStore
{
    Money BalanceOf(Guid customerUid);

    StoreCreditBalance BreakdownOf(Guid customerUid);

    IReadOnlyList<StoreCreditEntry> History(Guid customerUid, int limit);

    StoreCreditEntry? FindIssued(string documentNumber);

    StoreCreditVoucherBalance VoucherOf(Guid issueUid);
}
