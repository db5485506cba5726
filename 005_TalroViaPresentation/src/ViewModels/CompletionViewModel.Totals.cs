/*
 * Builds the payment rows of a sale's receipt. There is one row per payment, but all trade-in
 * payments collapse into a single row worth the trade-ins together, and a row for each payout to
 * the customer follows. The file also holds the return-tax flag and the key that turns the skip
 * suffix into finish once any copy has been produced.
 */
namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Printing;
using TalroVia.Application.Sales;

using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    /// <summary>
    /// False for a sale, and false for a return whose tax is zero.
    /// </summary>
    public bool HasReturnTax => _return is not null && !_return.Tax.IsZero;

    /// <summary>"Skip" while nothing has been produced, "Finish" once something has.</summary>
    private ResourceKey SkipSuffixKey
        => _produced.Count > 0
            ? PaymentStringKeys.CompletionFinishSuffix
            : PaymentStringKeys.CompletionSkipSuffix;

    /// <summary>
    /// One line per payment, with all trade-ins folded into a single line at their combined value,
    /// then one line per payout to the customer.
    /// </summary>
    private List<CompletionPaymentLineViewModel> PaidLinesOf(FinalisedDocumentReceipt receipt)
    {
        List<CompletionPaymentLineViewModel> lines = new();
        // Set by the first trade-in payment, so any later ones are skipped.
        bool tradeInShown = false;

        foreach (FinalisedReceiptPayment payment in receipt.Payments)
        {
            string amount = _formatter.AmountPlain(payment.Amount);

            // A payment counts as a trade-in when its MethodId matches TradeInTender.MethodUid as
            // text, compared ordinally, and only when the receipt lists trade-ins.
            if (receipt.TradeIns.Count > 0
                && string.Equals(payment.MethodId, TradeInTender.MethodUid.ToString(), StringComparison.Ordinal))
            {
                if (tradeInShown)
                {
                    continue;
                }

                tradeInShown = true;
                // The row shows the sum of all trade-in values, in the payment's currency:
                // trade-ins of 30 and 20 give one row of 50, whatever the trade-in payments
                // themselves held.
                amount = _formatter.AmountPlain(
                    receipt.TradeIns.Aggregate(
                        Money.Zero(payment.Amount.Currency),
                        (sum, trade) => sum + trade.Value));
            }

            // PaymentIcon is used only when no icon delegate was given; a given delegate's Symbol
            // is used as returned.
            lines.Add(
                new CompletionPaymentLineViewModel(
                    payment.DisplayName,
                    amount,
                    _methodIcon?.Invoke(payment.MethodId) ?? PaymentIcon));
        }

        // Payouts follow all payments, each labelled as paid to the customer by its method name.
        foreach (FinalisedPayout payout in receipt.Payouts)
        {
            lines.Add(
                new CompletionPaymentLineViewModel(
                    _localiser.Text(
                        TradeInPaperStringKeys.PaidToCustomer,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["method"] = payout.MethodName,
                        }),
                    _formatter.AmountPlain(payout.Amount),
                    PaymentIcon));
        }

        return lines;
    }
}
