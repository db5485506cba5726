namespace TalroVia.Domain.Payments;

/// <summary>
/// Which way a method's cash moves when it is chosen on the sale.
/// </summary>
/// <remarks>
/// An inbound movement lands in the method's cash location; an outbound movement is paid out of
/// that same location.
/// </remarks>
public enum CashDirection
{
    /// <summary>Money comes in: a tender received at the counter, a top-up, an opening float.</summary>
    In = 1,

    /// <summary>Money goes out: change, a refund, a payout.</summary>
    Out = 2,

    /// <summary>The other names callers use for the directions above; each shares its direction's value.</summary>
    Deposit = In,
    Withdrawal = Out,
}
