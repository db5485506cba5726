using TalroVia.Domain.Payments;

namespace TalroVia.Application.Sales;

/// <summary>
/// The system-managed payment method used to fund a refund in a
/// new sale. It is <i>not</i> in pت.1's appendix; it exists so the exchange
/// credit is a posted liability rather than only a recomputed figure.
/// </summary>
public static class ExchangeCredit
{
    /// <summary>
    /// Code, account and class are fixed together; changing one alone would separate the tendered
    /// method from how it posts.
    /// </summary>
    public const string Code = "exchange_credit";
    public const int AccountCode = 2100;
    public const PaymentBehaviourClass Class = PaymentBehaviourClass.SystemExchangeCredit;

    /// <summary>
    /// Fixed rather than generated, so the posting subscription recognises the
    /// method without first having to find it. Constant across every install,
    /// like pت.3's account UIDs.
    /// </summary>
    public static Guid MethodUid { get; } =
        new("0199a4c6-7e00-7000-8e0c-000000000001");

    /// <summary>Is this the exchange-credit method being tendered?</summary>
    public static bool Is(Guid methodUid) => methodUid == MethodUid;
}
