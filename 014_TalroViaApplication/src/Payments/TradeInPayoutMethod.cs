using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// One trade-in payout instrument: the payment method and ledger account through which
/// a trade-in payout is paid out.
/// </summary>
public sealed record TradeInPayoutMethod(
    Guid   MethodUid,
    string MethodName,
    PaymentBehaviourClass MethodClass,
    int    AccountCode,
    Guid   AccountUid,
    string Reference,
    // Account name captured at selection time
    string AccountName = "")
{
    /// <summary>
    /// A payout counts as cash only for the Cash behaviour class; every other class, including any
    /// added later, is treated as non-cash.
    /// </summary>
    public bool IsCash => MethodClass == PaymentBehaviourClass.Cash;
}
