using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Receipts;

/// <summary>
/// How a part exchange reads on the printed receipt and the A4 invoice. It sits in its own class
/// because two documents need exactly the same words, and because a receipt carries the same facts
/// twice: once as a payment tender and once as the trade-in itself.
/// </summary>
[EditionFeature(Feature.TradeIns)]
internal static class TradeInOnPaper
{
    /// <summary>Whether a tender is really the store credit a part exchange issues.</summary>
    internal static bool IsTradeInTender(FinalisedReceiptPayment payment) =>
        string.Equals(payment.MethodId, TradeInTender.MethodUid.ToString(), StringComparison.Ordinal);

    /// <summary>
    /// The money paid on the printed sheet.
    /// </summary>
    /// <remarks>
    /// A part exchange records its credit as a tender, so printing both that and the trade-in line
    /// would count the credit twice. The balance row carries it, so a tender for it is left out of
    /// the payment block. A receipt without a part exchange is returned unchanged.
    /// </remarks>
    internal static IReadOnlyList<FinalisedReceiptPayment> OtherPayments(FinalisedDocumentReceipt document)
    {
        // A null document throws here rather than printing an empty payment block.
        ArgumentNullException.ThrowIfNull(document);

        // With no part exchange every tender is printed, including one that happens to use the
        // trade-in method, since no trade-in line exists to carry it.
        if (document.TradeIns.Count == 0)
        {
            return document.Payments;
        }

        var payments = new List<FinalisedReceiptPayment>();
        // Only the trade-in tender is dropped; the other tenders keep their order, so the payment
        // block reads as the sale recorded it.
        payments.AddRange(document.Payments.Where(payment => !IsTradeInTender(payment)));

        IReadOnlyList<FinalisedReceiptPayment> own = payments.AsReadOnly();
        return own;
    }

    /// <summary>Whether a sheet needs a column for what was handed over with it.</summary>
    internal static bool Has(FinalisedDocumentReceipt document) =>
        document.TradeIns.Count > 0 || document.Payouts.Count > 0;

    /// <summary>What was handed over. The name of it, so a reader knows what came back.</summary>
    internal static string Headline(FinalisedTradeIn trade, ILocaliser localiser) =>
        localiser.Text(TradeInPaperStringKeys.Line,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["product"] = trade.ProductName });

    /// <summary>
    /// What came back with it, as one line of the same column: its number and its condition,
    /// whichever there are. Empty when there is neither.
    /// </summary>
    internal static string CodeLine(FinalisedTradeIn trade, ILocaliser localiser, IValueFormatter formatter)
    {
        // Computed before the condition check because a trade-in without a condition still prints
        // its code, or nothing.
        var code = CodeText(trade, localiser);
        if (trade.Condition is not { } condition)
        {
            return code;
        }

        var state = new DeviceFactsFormatter(localiser, formatter).ConditionName(condition);

        // With no code the condition stands alone rather than inside the joined sentence, which
        // would leave an empty placeholder.
        return code.Length == 0
            ? state
            : localiser.Text(TradeInPaperStringKeys.CodeAndCondition,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["code"] = code, ["condition"] = state });
    }

    /// <summary>
    /// What came back with it, in the form the invoice uses: its numbers, the plain facts, and
    /// its faults. Without recorded facts it is the single code and condition line, if any.
    /// </summary>
    internal static IReadOnlyList<string> InvoiceLines(FinalisedTradeIn trade, ILocaliser localiser, IValueFormatter formatter)
    {
        // Without recorded facts the invoice falls back to the receipt's single line, so both
        // documents agree; an empty line gives no row at all.
        if (trade.Facts is not { } facts)
        {
            var summary = CodeLine(trade, localiser, formatter);

            return summary.Length > 0 ? [summary] : [];
        }

        var device = new DeviceFactsFormatter(localiser, formatter);
        var lines = new List<string>();

        // Recorded codes replace the trade's own code, so a number is never printed twice.
        if (facts.Codes.Count > 0)
        {
            // Every number recorded, each under its own name.
            lines.AddRange(device.PaperCodes(facts));
        }
        else
        {
            var code = CodeText(trade, localiser);
            if (code.Length > 0)
            {
                lines.Add(code);
            }
        }

        var facts2 = device.PaperFacts(facts);
        if (facts2.Length > 0)
        {
            lines.Add(facts2);
        }

        // The note is flattened to one trimmed line before printing, so a multi-line note cannot
        // break the invoice's column.
        var faults = device.PaperFaults(facts with { Note = InputText.ToSingleLine(facts.Note).Trim() });
        if (faults.Length > 0)
        {
            lines.Add(faults);
        }

        return lines;
    }

    /// <summary>
    /// What came back: its number, named as an IMEI, a MAC address, or a serial number otherwise.
    /// Empty when no code was recorded.
    /// </summary>
    private static string CodeText(FinalisedTradeIn trade, ILocaliser localiser)
    {
        if (trade.Code.Length == 0)
        {
            return string.Empty;
        }

        // Any kind other than IMEI or MAC address, including one added later, prints as a serial
        // number.
        ResourceKey key = trade.CodeKind switch
        {
            DeviceCodeKind.Imei => ReceiptDesignPrintingKeys.Imei,
            DeviceCodeKind.MacAddress => DeviceStringKeys.PaperMacAddress,
            _ => DeviceStringKeys.PaperSerialNumber,
        };

        return localiser.Text(key,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = trade.Code });
    }

    /// <summary>What was paid, and how.</summary>
    internal static string PayoutLabel(FinalisedPayout payout, ILocaliser localiser) =>
        localiser.Text(TradeInPaperStringKeys.PaidToCustomer,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["method"] = payout.MethodName });
}
