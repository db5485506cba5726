namespace TalroVia.Application.Procurement;

/// <summary>
/// What a paid-on-account bill needs to know about the money behind it: what the source holds now and what
/// the capability is permitted to leave it at. Both are read at that moment rather than carried from when
/// the screen was opened - a balance an operator saw an hour ago is not the balance now, and a figure of
/// record is the one place a balance is fixed.
/// </summary>
public interface IPaymentFundsProbe
{
    /// <summary>
    /// What the source holds at this moment: a bank account's ledger figure, or the open session's
    /// expected drawer. Null when the source is an account that does not exist or is not active - the
    /// same answer as what it holds, so a missing account is refused rather than defaulted to zero.
    /// </summary>
    TalroVia.Core.Monetary.Money? HeldBy(Guid? accountUid, bool fromCashDrawer);

    /// <summary>The capability's below-zero answer now. A setting read at that moment, never one cached from startup.</summary>
    TalroVia.Application.Finance.BelowZeroPolicy PolicyNow { get; }
}
