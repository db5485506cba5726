namespace TalroVia.Application.Printing;

/// <summary>
/// The training-mode decorator of <see cref="IReceiptSpooler"/> — it stamps a
/// document with a notice band, at top and bottom, before it is queued.
/// </summary>
/// <param name="inner">The spooler the stamped document is forwarded to.</param>
/// <param name="band">Supplies the band text, resolved per receipt.</param>
public sealed class TrainingReceiptSpooler(IReceiptSpooler inner, Func<string> band) : IReceiptSpooler
{
    private readonly IReceiptSpooler inner = inner ?? throw new ArgumentNullException(nameof(inner));
    private readonly Func<string> band = band ?? throw new ArgumentNullException(nameof(band));

    /// <inheritdoc/>
    public PrintTicket Enqueue(ReceiptDocument document, bool openDrawer)
    {
        ArgumentNullException.ThrowIfNull(document);

        return inner.Enqueue(Marked(document), openDrawer);
    }

    /// <summary>Stamps a document with the band, at top and bottom.</summary>
    public ReceiptDocument Mark(ReceiptDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        return Marked(document);
    }

    /// <summary>Forwards the drawer kick unmarked — it prints nothing.</summary>
    public PrintTicket? EnqueueDrawerKick(Guid documentUid, string businessNumber) =>
        inner.EnqueueDrawerKick(documentUid, businessNumber);

    private ReceiptDocument Marked(ReceiptDocument document)
    {
        // The band is read once per document, so top and bottom always show the same text even if
        // the supplier's result changes between calls.
        var text = band();
        // Capacity four covers the two bands and two rules added around the body.
        var elements = new List<ReceiptElement>(document.Elements.Count + 4)
        {
            new ReceiptText(text, ReceiptAlignment.Centre, ReceiptEmphasis.BoldDoubleHeight),
            new ReceiptRule('=', ReceiptRuleKind.Line),
        };

        elements.AddRange(document.Elements);
        elements.Add(new ReceiptRule('=', ReceiptRuleKind.Line));
        elements.Add(new ReceiptText(text, ReceiptAlignment.Centre, ReceiptEmphasis.BoldDoubleHeight));

        // Style and name mode are reset to their defaults and no permanent line is carried;
        // only the id, business number, marker and the three run and media flags carry over.
        return new ReceiptDocument(
            document.DocumentUid,
            document.BusinessNumber,
            elements,
            document.Marker,
            ReceiptStyle.Standard,
            ReceiptNameMode.Auto)
        {
            IsLabelRun = document.IsLabelRun,
            IsSheetRun = document.IsSheetRun,
            LabelMedia = document.LabelMedia,
        };
    }
}
