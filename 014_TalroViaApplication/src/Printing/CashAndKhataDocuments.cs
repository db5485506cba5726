/*
 * Builds printable receipt documents for a customer payment and for a khata statement, each as an
 * ordered list of receipt elements passed to ReceiptDocument with the caller's uid and reference.
 * Both documents open with the same header: the bold centred shop name, the centred heading, a
 * rule, the bold customer name and another rule. Amount rows come from SessionReportDocument.Row,
 * labelled by the keys below. The statement places caller-supplied text lines between its opening
 * and closing balances.
 */
using TalroVia.Application.Customers;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;

namespace TalroVia.Application.Printing;

/// <summary>The two non-sale receipts: a customer payment receipt and a khata statement.</summary>
[EditionFeature(Feature.KhataLedger)]
public static class CashAndKhataDocuments
{
    /// <summary>
    /// These are caption keys passed with the captions to label rows; Truncated is instead resolved
    /// through captions.Of for the statement's footer note.
    /// </summary>
    public const string Amount = "amount";
    public const string Balance = "balance";
    public const string Opening = "opening";
    public const string Closing = "closing";
    public const string Truncated = "truncated";

    public static ReceiptDocument PaymentReceipt(
        Guid uid, string reference, CustomerPaymentOutcome outcome, string customerName,
        DocumentCaptions captions)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(customerName);
        ArgumentNullException.ThrowIfNull(captions);

        List<ReceiptElement> elements =
        [
            new ReceiptText(captions.ShopName, ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
            new ReceiptText(captions.Heading, ReceiptAlignment.Centre),
            new ReceiptRule(),
            new ReceiptText(customerName, ReceiptAlignment.Left, ReceiptEmphasis.Bold),
            new ReceiptRule(),
            SessionReportDocument.Row(captions, Amount, outcome.Received),
            new ReceiptRule(),
            SessionReportDocument.Row(captions, Balance, outcome.Balance.Outstanding)
        ];
        return new ReceiptDocument(uid, reference, elements);
    }

    public static ReceiptDocument Statement(
        Guid uid, string reference, Khata khata, string customerName,
        IReadOnlyList<string> lines, DocumentCaptions captions)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(customerName);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(captions);

        List<ReceiptElement> elements =
        [
            new ReceiptText(captions.ShopName, ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
            new ReceiptText(captions.Heading, ReceiptAlignment.Centre),
            new ReceiptRule(),
            new ReceiptText(customerName, ReceiptAlignment.Left, ReceiptEmphasis.Bold),
            new ReceiptRule(),
            SessionReportDocument.Row(captions, Opening, khata.Opening.Outstanding),
            new ReceiptRule()
        ];
        // Each supplied line is printed as given, left-aligned and in list order. An empty list
        // leaves the opening and closing rows separated only by two rules.
        foreach (string line in lines)
        {
            elements.Add(new ReceiptText(line, ReceiptAlignment.Left));
        }

        elements.Add(new ReceiptRule());
        elements.Add(SessionReportDocument.Row(captions, Closing, khata.Closing.Outstanding,
            ReceiptEmphasis.Bold));
        // The note is added after the bold closing row only when the khata is flagged as
        // truncated.
        if (khata.Truncated)
        {
            elements.Add(new ReceiptText(captions.Of(Truncated), ReceiptAlignment.Left));
        }

        return new ReceiptDocument(uid, reference, elements);
    }
}
