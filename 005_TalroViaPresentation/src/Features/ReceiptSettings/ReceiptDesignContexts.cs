using TalroVia.Application.Printing;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>One printable line of the paper preview: the text plus ITS OWN treatment - emphasis, alignment, and an optional image, barcode and scale.</summary>
[EditionFeature(Feature.ReceiptTemplates)]
public sealed record ReceiptPaperLine(string Text, ReceiptEmphasis Emphasis, ReceiptAlignment Alignment, MonochromeBitmap? Image = null, string? BarcodeValue = null, int Scale = 1);

/// <summary>The paper preview: the lines to draw, the sample sale number, the number of sample items and the paper's column count.</summary>
[EditionFeature(Feature.ReceiptTemplates)]
public sealed record ReceiptPreview(System.Collections.Generic.IReadOnlyList<ReceiptPaperLine> Lines, string SaleNumber, int SampleItems, int Columns);

/// <summary>The result of a test print: its kind, the printer it went to and the print outcome, when there is one.</summary>
[EditionFeature(Feature.ReceiptTemplates)]
public sealed record ReceiptTest(ReceiptTestKind Kind, string PrinterName = "", PrintOutcome? Outcome = null);

/// <summary>
/// What the receipt-design SCREEN needs from its host.
/// </summary>
[EditionFeature(Feature.ReceiptTemplates)]
public interface IReceiptDesignContext
{
    /// <summary>The business details the receipt prints.</summary>
    ReceiptContent BusinessContent { get; }

    /// <summary>Whether a logo is on file.</summary>
    bool HasLogo { get; }

    /// <summary>The business's two tax numbers.</summary>
    (string First, string Second) TaxNumbers { get; }

    /// <summary>The paper width of the attached printer.</summary>
    PaperWidth PrinterWidth { get; }

    /// <summary>The printer's name.</summary>
    string PrinterName { get; }

    /// <summary>The saved design.</summary>
    ReceiptDesign ReadSaved();

    /// <summary>The suggested footer lines for the given content.</summary>
    System.Collections.Generic.IReadOnlyList<string> FooterDefaults(ReceiptContent content);

    /// <summary>
    /// The design as the lines to draw on paper of the given width.
    /// </summary>
    ReceiptPreview Compose(ReceiptDesign design, PaperWidth width);

    /// <summary>
    /// Prints a test of the design and reports how it went.
    /// </summary>
    Task<ReceiptTest> TestPrintAsync(ReceiptDesign design, CancellationToken cancellationToken);

    /// <summary>
    /// Whether this context can show the drug-licence pair. False by default.
    /// </summary>
    bool ShowsDrugLicence => false;

    /// <summary>
    /// The drug-licence pair this context stores. Empty by default.
    /// </summary>
    (string NoteKey, string Number) DrugLicence => (string.Empty, string.Empty);

    /// <summary>
    /// Prepares the rendering of a design at a paper width ahead of its first preview. Does nothing by default.
    /// </summary>
    void Warm(ReceiptDesign design, PaperWidth width) { }
}
