using System.Collections.ObjectModel;
using TalroVia.Domain.Catalog;
using TalroVia.Core.Support;

namespace TalroVia.Application.Printing;

/// <summary>
/// A permanently printed line on the receipt, under the items table, optionally
/// with an image under it.
/// </summary>
public sealed class ReceiptPermanentLine
{
    public ReceiptPermanentLine(string text, MonochromeBitmap? image = null)
    {
        // The text must be non-empty, so a line that prints nothing is set as a null PermanentLine
        // on the document, not as an empty one.
        ArgumentException.ThrowIfNullOrEmpty(text);
        Text = text;
        Image = image;
    }

    public string Text { get; }

    public MonochromeBitmap? Image { get; }

    /// <summary>
    /// Plain is one shared instance, and since it has no settable state, sharing it is harmless.
    /// </summary>
    public static ReceiptPermanentLine Plain { get; } = new(TelmeZoSupport.ReceiptLine);
}

/// <summary>
/// The model's whole input: not bytes and not a device. The invoice service
/// assembles this; a printer model changes how it PRINTS it, never what it SAYS.
/// </summary>
public sealed class ReceiptDocument
{
    /// <summary>
    /// Whether the document prints the support line; <c>true</c> by default.
    /// </summary>
    public bool CarriesSupportLine { get; init; } = true;

    public ReceiptDocument(
        Guid documentUid,
        string businessNumber,
        IEnumerable<ReceiptElement> elements,
        ReceiptMarker? marker = null,
        ReceiptStyle style = ReceiptStyle.Standard,
        ReceiptNameMode nameMode = ReceiptNameMode.Auto,
        ReceiptPermanentLine? permanentLine = null)
    {
        ArgumentNullException.ThrowIfNull(businessNumber);
        ArgumentNullException.ThrowIfNull(elements);
        // The elements are copied once into an array, so a lazy sequence is enumerated only once
        // and later changes to the caller's collection do not reach the document.
        var list = elements.ToArray();
        if (Array.Exists(list, element => element is null))
        {
            throw new ArgumentException("A receipt element is null.", nameof(elements));
        }

        // The Qr property relies on this check to return the one QR without picking among several.
        if (list.Count(element => element is ReceiptQr) > 1)
        {
            throw new ArgumentException(
                "A receipt carries at most one QR (ADR-0005 section 3: precedence, not accumulation). "
                + "A 58 mm receipt has room for one square, and two would be ambiguous about which to scan.",
                nameof(elements));
        }

        DocumentUid = documentUid;
        BusinessNumber = businessNumber;
        // A read-only wrapper over the private copy means the element list cannot change after
        // construction.
        Elements = new ReadOnlyCollection<ReceiptElement>(list);
        Marker = marker;
        Style = style;
        NameMode = nameMode;
        PermanentLine = permanentLine;
    }

    public Guid DocumentUid { get; }

    /// <summary>The document number.</summary>
    public string BusinessNumber { get; }

    public IReadOnlyList<ReceiptElement> Elements { get; }

    /// <summary>
    /// <c>true</c> when this document is a shelf-label run.
    /// </summary>
    public bool IsLabelRun { get; init; }

    /// <summary>
    /// <c>true</c> when this document is a receipt printed onto label sheets.
    /// </summary>
    public bool IsSheetRun { get; init; }

    /// <summary>
    /// The label media a receipt sheet print is laid onto.
    /// </summary>
    public LabelRunMedia? LabelMedia { get; init; }

    /// <summary>The void / split-cheque marker line; <c>null</c> on a clean receipt.</summary>
    public ReceiptMarker? Marker { get; }

    /// <summary>
    /// The receipt's design style.
    /// </summary>
    public ReceiptStyle Style { get; }

    /// <summary>
    /// How long item names are printed.
    /// </summary>
    public ReceiptNameMode NameMode { get; }

    /// <summary>
    /// The receipt's permanently printed line under the items table, or <c>null</c> when there is none.
    /// </summary>
    public ReceiptPermanentLine? PermanentLine { get; }

    /// <summary>The document's QR when it carries one — at most one, as the constructor enforces.</summary>
    public ReceiptQr? Qr => Elements.OfType<ReceiptQr>().FirstOrDefault();

    /// <summary>The text painter the document prints through on the label stock; <c>null</c> when none is attached.</summary>
    public ReceiptTextPainter? TextPainter { get; init; }
}
