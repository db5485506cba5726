using TalroVia.Core.Monetary;

namespace TalroVia.Application.Printing;

/// <summary>
/// One payment printed on a finalised document: the method, its name and the amount.
/// </summary>
/// <param name="MethodId">The payment method's id as text, so two tenders of one method stay separate rows.</param>
/// <param name="DisplayName">The method's name as printed.</param>
/// <param name="Amount">The amount paid by this method.</param>
/// <param name="OpensDrawer">Whether this payment opens the cash drawer.</param>
/// <param name="IsGiftVoucher">Whether this payment redeemed a gift voucher.</param>
public sealed record FinalisedReceiptPayment(
    string MethodId,
    string DisplayName,
    Money Amount,
    bool OpensDrawer,
    bool IsGiftVoucher);
