using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>
/// A logo for the head of an invoice: its width and height and its RGB bytes.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public sealed record InvoiceLogo(int Width, int Height, byte[] Rgb);

/// <summary>A label and its value, laid out the way the document prints them.</summary>
[EditionFeature(Feature.ReceiptPrinting)]
public readonly record struct InvoiceField(string Label, string Value);

/// <summary>
/// One line of the body. It carries the facts of the line rather than its
/// arithmetic, which the document has to say in the business's own currency.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public sealed record InvoiceLine(string Number, string Description,
    IReadOnlyList<string> Details, string Quantity, string UnitPrice, string Amount);

/// <summary>
/// A total below the lines: its label and its value, and the kind that names
/// what it takes off or puts on.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public readonly record struct InvoiceTotal(string Label, string Value,
    InvoiceTotalKind Kind = InvoiceTotalKind.Ordinary);

/// <summary>
/// The five columns of the invoice body as a record with value equality.
/// </summary>
[EditionFeature(Feature.ReceiptPrinting)]
public sealed record InvoiceColumns(string Number, string Description, string Quantity,
    string UnitPrice, string Amount);
