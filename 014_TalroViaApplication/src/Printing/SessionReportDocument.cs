using TalroVia.Application.Payments;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Printing;

/// <summary>
/// The open/close/Z-report documents (`print/session-report.*`): opening float, sales,
/// cash and non-cash takings, cash put in, taken out and refunded, and the expected cash, followed
/// on a final report by the counted amount and the variance.
/// </summary>
public static class SessionReportDocument
{
    public const string OpeningFloat = "float";
    public const string Sales = "sales";
    public const string Cash = "cash";
    public const string NonCash = "non-cash";
    public const string CashIn = "cash-in";
    public const string CashOut = "cash-out";
    public const string Refunded = "refunded";
    public const string Expected = "expected";
    public const string Counted = "counted";
    public const string Variance = "variance";

    /// <summary>One report over the session's totals. A final report whose session has both a
    /// counted amount and a variance also prints those two lines.</summary>
    public static ReceiptDocument SessionReport(
        Guid uid, string reference, SessionReport report,
        DocumentCaptions captions, ReceiptMarker? marker = null)
    {
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(captions);

        var totals = report.Totals;
        var line = new List<ReceiptElement>
        {
            new ReceiptText(captions.ShopName, ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
            new ReceiptText(captions.Heading, ReceiptAlignment.Centre),
            new ReceiptRule('-', ReceiptRuleKind.Line),

            Row(captions, OpeningFloat, totals.OpeningFloat),
            Row(captions, Sales, totals.NetSales),
            Row(captions, Cash, totals.CashTaken),
            Row(captions, NonCash, totals.NonCashTaken),
            Row(captions, CashIn, totals.CashIn),
            Row(captions, CashOut, totals.CashOut),
            Row(captions, Refunded, totals.CashRefunded ?? Money.Zero(totals.OpeningFloat.Currency)),
            new ReceiptRule('-', ReceiptRuleKind.Line),
            Row(captions, Expected, totals.ExpectedCash, ReceiptEmphasis.Bold),
        };

        // Counted and variance print only on a final report and only when both are present; one
        // without the other prints neither.
        if (report.IsFinal && report.Session is { Counted: { } counted, Variance: { } variance })
        {
            line.Add(new ReceiptRule('-', ReceiptRuleKind.Line));
            line.Add(Row(captions, Counted, counted));
            line.Add(Row(captions, Variance, variance, ReceiptEmphasis.Bold));
        }

        return new ReceiptDocument(uid, reference, line, marker);
    }

    /// <summary>
    /// The caption on the left and the amount on the right; a missing caption leaves the left
    /// empty.
    /// </summary>
    internal static ReceiptAmountRow Row(DocumentCaptions captions, string key, Money amount,
        ReceiptEmphasis emphasis = ReceiptEmphasis.Normal) =>
        new(captions.Of(key), captions.Amount(amount), emphasis);
}
