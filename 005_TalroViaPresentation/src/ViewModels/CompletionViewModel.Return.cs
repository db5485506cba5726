/*
 * Fills the completion screen's copy for a return from its ReturnCompletionFacts. This covers the
 * headline, the return-number chip, the returned lines and reversed tax, the refund rows, links to
 * the sales involved and, when store credit was given, its heading and expiry line. Line amounts
 * and tax are shown negated, while the total and the refund rows are shown as given. Text whose
 * source is empty is set to an empty string, or its row is left out of its list.
 */
namespace TalroVia.Presentation.ViewModels;

using FluentIcons.Common;

using TalroVia.Core.Formatting;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

public sealed partial class CompletionViewModel
{
    private void ResolveReturn(ReturnCompletionFacts facts)
    {
        // The headline follows the money: a refund paid, or an exchange when nothing comes back.
        HeroLabel = HasChangeDue ? _localiser.Text(ReturnFlowStringKeys.RefundPaid) : string.Empty;
        // With change due, the headline is the refund amount: formatted with SalesText.Amount for
        // the text and plain for the figure. With none, both show the exchanged wording.
        HeroText = HasChangeDue ? SalesText.Amount(_formatter, _changeDue) : _localiser.Text(ReturnFlowStringKeys.Exchanged);
        HeroFigureText = HasChangeDue ? _formatter.AmountPlain(_changeDue) : HeroText;

        // Named only when the return is against a known sale; otherwise empty, so
        // HasPaymentSummary is false.
        PaymentSummaryText = facts.SaleNumber.Length > 0
            ? _localiser.Text(
                ReturnFlowStringKeys.AgainstSale,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["number"] = DocumentNumberText.Isolate(facts.SaleNumber),
                })
            : string.Empty;

        // The chip names the return's own number as a return's, not a sale's.
        if (_completion.Receipt is { } receipt)
            SaleNumberText = _localiser.Text(ReturnFlowStringKeys.ReturnNumber) + " " + DocumentNumberText.Isolate(receipt.BusinessNumber);

        ReturnHeading = _localiser.Text(ReturnFlowStringKeys.ReturnReceipt);
        ReturnTaxLabel = _localiser.Text(ReturnFlowStringKeys.TaxReversed);
        // Tax is shown negated because it is reversed: a facts.Tax of 3.00 is formatted from
        // −3.00.
        ReturnTaxText = _formatter.AmountPlain(-facts.Tax);
        // A replacement sale turns the total into credit toward it; without one, the total is a
        // refund due.
        ReturnTotalLabel = _localiser.Text(
            facts.ReplacementSaleNumber.Length > 0
                ? ReturnFlowStringKeys.ReturnCredit
                : ReturnFlowStringKeys.RefundDue);
        ReturnTotalText = _formatter.AmountPlain(facts.Total);
        PaidHeading = _localiser.Text(ReturnFlowStringKeys.Refunded);
        // Cleared so HasChangeGiven is false for a return.
        ChangeGivenText = string.Empty;

        // Each returned line reads as its name times its pack-aware quantity, with its amount
        // negated.
        List<CompletionReturnLineViewModel> lines = new();
        lines.AddRange(
            facts.Lines.Select(line => new CompletionReturnLineViewModel(
                _localiser.Text(
                    ReturnFlowStringKeys.LineTimes,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["name"] = line.Name,
                        ["quantity"] = PackQuantityText.Plain(_formatter, line.Quantity, line.InPack),
                    }),
                _formatter.AmountPlain(-line.Amount))));
        ReturnLines = new KeyedList<CompletionReturnLineViewModel>(lines);

        List<CompletionPaymentLineViewModel> rows = new();
        // A non-zero khata settlement comes first, followed by the settlement rows in their given
        // order.
        if (!facts.SettledToKhata.IsZero)
        {
            rows.Add(
                new CompletionPaymentLineViewModel(
                    _localiser.Text(ReturnFlowStringKeys.ToKhata),
                    _formatter.AmountPlain(facts.SettledToKhata),
                    KhataIcon));
        }

        rows.AddRange(
            facts.Settlement.Select(
                row => new CompletionPaymentLineViewModel(row.Name, _formatter.AmountPlain(row.Amount), row.Icon)));
        PaidLines = rows;

        // The original sale comes before the replacement sale, and each is listed only when its
        // number is not empty.
        List<CompletionDocumentLinkViewModel> links = new();
        if (facts.SaleNumber.Length > 0)
        {
            links.Add(
                new CompletionDocumentLinkViewModel(
                    _localiser.Text(ReturnFlowStringKeys.OriginalSale),
                    DocumentNumberText.Isolate(facts.SaleNumber)));
        }

        if (facts.ReplacementSaleNumber.Length > 0)
        {
            links.Add(
                new CompletionDocumentLinkViewModel(
                    _localiser.Text(ReturnFlowStringKeys.ReplacementSale),
                    DocumentNumberText.Isolate(facts.ReplacementSaleNumber)));
        }

        DocumentLinks = links;

        // Without store credit, CreditHeading and CreditLine are not set here.
        if (facts.Credit is { } gift)
        {
            // An empty customer name picks the wording that names no customer.
            CreditHeading = gift.CustomerName.Length == 0
                ? _localiser.Text(
                    StoreCreditStringKeys.CompletionGivenAnonymous,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["amount"] = SalesText.Amount(_formatter, gift.Amount),
                    })
                : _localiser.Text(
                    StoreCreditStringKeys.CompletionGiven,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["amount"] = SalesText.Amount(_formatter, gift.Amount),
                        ["customer"] = gift.CustomerName,
                    });
            // A missing last day means the credit has no expiry.
            CreditLine = gift.LastDay is { } last
                ? _localiser.Text(
                    StoreCreditStringKeys.CompletionUntil,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["date"] = _formatter.BusinessDate(last),
                    })
                : _localiser.Text(StoreCreditStringKeys.CompletionNoExpiry);
        }
    }

    /// <summary>
    /// Same test as HasVoucher: true only for a return that gave store credit.
    /// </summary>
    public bool HasCreditGiven => _return?.Credit is not null;
}
