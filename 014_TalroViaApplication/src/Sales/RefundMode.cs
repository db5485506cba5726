/*
 * Refund payout ways; numbered from one, so default zero names none.
 */
namespace TalroVia.Application.Sales;

public enum RefundMode
{
    OriginalMethod = 1,
    Cash = 2,
    StoreCredit = 3,
    SpecificMethod = 4,
}
