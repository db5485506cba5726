using System.Collections.Immutable;
using System.Globalization;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// The single definition of the document printed as a stock transfer note.
///
/// <see cref="Note"/> builds it; the keys below are the captions the printed rows are
/// looked up under.
/// </summary>
[EditionFeature(Feature.StockTransfers)]
public static class TransferNoteDocument
{
    /// <summary>The caption key the sending branch is printed under.</summary>
    public const string From = "from";

    /// <summary>The caption key the receiving branch is printed under.</summary>
    public const string To = "to";

    /// <summary>The caption key the operator's reference is printed under.</summary>
    public const string Reference = "reference";

    /// <summary>The caption key the dispatch time is printed under.</summary>
    public const string Dispatched = "dispatched";

    /// <summary>The caption key the dispatching operator is printed under.</summary>
    public const string DispatchedBy = "dispatched-by";

    /// <summary>The caption key a line's batch number is printed under.</summary>
    public const string Batch = "batch";

    /// <summary>The caption key a line's batch expiry date is printed under.</summary>
    public const string Expires = "expires";

    /// <summary>The caption key the line count is printed under.</summary>
    public const string Lines = "lines";

    /// <summary>The caption key the total stock value moved is printed under.</summary>
    public const string Value = "value";

    /// <summary>
    /// The space the receiving clerk signs against.
    /// </summary>
    public const string ReceivedBy = "received-by";

    /// <summary>
    /// Builds the note, localised through <paramref name="captions"/>.
    ///
    /// <paramref name="documentNumber"/> is the transfer's own number, printed under the
    /// heading so the paper can be matched to the transfer later.
    /// </summary>
    public static ReceiptDocument Note(
        Guid transferUid,
        string documentNumber,
        string source,
        string destination,
        string reference,
        string dispatchedAt,
        string dispatchedBy,
        IReadOnlyList<TransferNoteLine> lines,
        string? totalValue,
        DocumentCaptions captions)
    {
        ArgumentNullException.ThrowIfNull(documentNumber);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(reference);
        ArgumentNullException.ThrowIfNull(dispatchedAt);
        ArgumentNullException.ThrowIfNull(dispatchedBy);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(captions);

        List<ReceiptElement> body =
        [
            new ReceiptText(captions.ShopName, ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
            new ReceiptText(captions.Heading, ReceiptAlignment.Centre, ReceiptEmphasis.Normal),
            new ReceiptText(documentNumber, ReceiptAlignment.Centre, ReceiptEmphasis.Bold),
            new ReceiptRule('-', ReceiptRuleKind.Line),
            new ReceiptAmountRow(captions.Of(From), source, ReceiptEmphasis.Normal),
            new ReceiptAmountRow(captions.Of(To), destination, ReceiptEmphasis.Normal),
            new ReceiptAmountRow(captions.Of(Dispatched), dispatchedAt, ReceiptEmphasis.Normal),
            new ReceiptAmountRow(captions.Of(DispatchedBy), dispatchedBy, ReceiptEmphasis.Normal),
        ];

        // Only the reference row is dropped when blank or whitespace. The other header rows always
        // print, even when their value is empty.
        if (!string.IsNullOrWhiteSpace(reference))
        {
            body.Add(new ReceiptAmountRow(captions.Of(Reference), reference, ReceiptEmphasis.Normal));
        }

        body.Add(new ReceiptRule('-', ReceiptRuleKind.Line));

        foreach (TransferNoteLine line in lines)
        {
            // The third column is always empty. A line with no value still prints, with an empty
            // value column rather than being left out.
            body.Add(new ReceiptLineItem(
                line.ProductName,
                line.Quantity,
                string.Empty,
                line.Value ?? string.Empty,
                Note(captions, line)));
        }

        body.Add(new ReceiptRule('-', ReceiptRuleKind.Line));
        // The count is taken from the lines passed in and formatted with the invariant culture, so
        // three lines print as "3" whatever the till's culture.
        body.Add(new ReceiptAmountRow(captions.Of(Lines), lines.Count.ToString(CultureInfo.InvariantCulture), ReceiptEmphasis.Normal));

        // Only null suppresses the total row. An empty string still prints the caption with
        // nothing after it.
        if (totalValue is not null)
        {
            body.Add(new ReceiptAmountRow(captions.Of(Value), totalValue, ReceiptEmphasis.Bold));
        }

        // The blank lines around the received-by caption leave the space the receiving clerk signs
        // in.
        body.Add(new ReceiptBlank(1));
        body.Add(new ReceiptText(
            captions.Of(ReceivedBy), ReceiptAlignment.Left, ReceiptEmphasis.Normal));
        body.Add(new ReceiptBlank(1));
        body.Add(new ReceiptRule('-', ReceiptRuleKind.Line));

        return new ReceiptDocument(transferUid, documentNumber, body);
    }

    /// <summary>
    /// A line's batch — batch number and expiry — or, for a serialised device, its
    /// IMEI.
    ///
    /// Without the IMEI neither branch can tell which units were sent.
    /// </summary>
    private static string? Note(DocumentCaptions captions, TransferNoteLine line)
    {
        // A serial number takes precedence over any batch, so a serialised line never shows its
        // batch or expiry. An empty serial counts as absent.
        if (!string.IsNullOrEmpty(line.SerialNo))
        {
            return line.SerialNo;
        }

        string? batch = line.BatchNo;

        // Only a null batch number suppresses the note. An empty one still prints the batch
        // caption with nothing after it.
        if (batch is null)
        {
            return null;
        }

        string? expiry = line.Expiry;

        // An expiry without a batch number is never printed. For batch B12 with an expiry, the
        // note reads the batch caption, "B12", two spaces, then the expires caption and the
        // expiry.
        return expiry is null
            ? FormattableString.Invariant($"{captions.Of(Batch)} {batch}")
            : FormattableString.Invariant($"{captions.Of(Batch)} {batch}  {captions.Of(Expires)} {expiry}");
    }
}
