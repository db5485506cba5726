using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Printing;

/// <summary>
/// One printed element of a receipt. An element is what the receipt SAYS,
/// never bytes: the printer maps each element onto its own command set. Each
/// element carries its alignment and emphasis.
/// </summary>
public abstract class ReceiptElement
{
    /// <summary>
    /// Private protected keeps every element kind in this assembly, so the printer's mapping covers
    /// a closed set of kinds.
    /// </summary>
    private protected ReceiptElement(ReceiptAlignment alignment, ReceiptEmphasis emphasis)
    {
        Alignment = alignment;
        Emphasis = emphasis;
    }

    public ReceiptAlignment Alignment { get; }

    public ReceiptEmphasis Emphasis { get; }
}

/// <summary>One line of text.</summary>
public sealed class ReceiptText : ReceiptElement
{
    /// <summary>The horizontal scale of the glyphs; 1 prints them at normal width.</summary>
    public int Scale { get; init; } = 1;

    public ReceiptText(string text, ReceiptAlignment alignment = ReceiptAlignment.Left, ReceiptEmphasis emphasis = ReceiptEmphasis.Normal)
        : base(alignment, emphasis)
    {
        ArgumentNullException.ThrowIfNull(text);
        Text = text;
    }

    public string Text { get; }
}

/// <summary>A divider rule across the whole line.</summary>
public sealed class ReceiptRule : ReceiptElement
{
    /// <summary>
    /// A rule always prints left-aligned and normal weight, since it fills the whole line and
    /// alignment has nothing to move.
    /// </summary>
    public ReceiptRule(char character = '-', ReceiptRuleKind kind = ReceiptRuleKind.Line)
        : base(ReceiptAlignment.Left, ReceiptEmphasis.Normal)
    {
        Character = character;
        Kind = kind;
    }

    public char Character { get; }

    public ReceiptRuleKind Kind { get; }
}

/// <summary>
/// The items section's column names, one per column of the rows it titles,
/// printed bold. On a widened receipt <see cref="Price"/>, <see cref="Tax"/>
/// and <see cref="Discount"/> name the extra columns.
/// </summary>
public sealed class ReceiptItemsHeader : ReceiptElement
{
    public ReceiptItemsHeader(string item, string quantity, string amount)
        : base(ReceiptAlignment.Left, ReceiptEmphasis.Bold)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(quantity);
        ArgumentNullException.ThrowIfNull(amount);
        Item = item;
        Quantity = quantity;
        Amount = amount;
    }

    public string Item { get; }

    public string Quantity { get; }

    public string Amount { get; }

    /// <summary>The price column's name; <c>null</c> when the column is not printed.</summary>
    public string? Price { get; init; }

    public string? Tax { get; init; }

    public string? Discount { get; init; }
}

/// <summary>
/// A deliberate blank gap of one or more empty lines before what follows.
/// </summary>
public sealed class ReceiptBlank : ReceiptElement
{
    /// <summary>
    /// Zero is allowed and gives no gap; the cap of 32 limits how much paper a single gap can feed.
    /// </summary>
    public ReceiptBlank(int lines = 1)
        : base(ReceiptAlignment.Left, ReceiptEmphasis.Normal)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(lines);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(lines, 32);
        Lines = lines;
    }

    public int Lines { get; }
}

/// <summary>
/// A centred attention stamp — the void and split-cheque markers. Taller and
/// bolder than a line of text, so it reads as a stamp rather than an entry.
/// </summary>
public sealed class ReceiptStamp : ReceiptElement
{
    public ReceiptStamp(string text)
        : base(ReceiptAlignment.Centre, ReceiptEmphasis.BoldDoubleHeight)
    {
        ArgumentNullException.ThrowIfNull(text);
        Text = text;
    }

    public string Text { get; }
}

/// <summary>
/// One figure row of the amount block: a received, change or outstanding
/// figure, the label and the money as one line whose money column lines up.
/// </summary>
public sealed class ReceiptAmountRow : ReceiptElement
{
    public ReceiptAmountRow(string label, string figure, ReceiptEmphasis emphasis = ReceiptEmphasis.Normal)
        : base(ReceiptAlignment.Left, emphasis)
    {
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(figure);
        Label = label;
        Figure = figure;
    }

    public string Label { get; }

    public string Figure { get; }
}

/// <summary>
/// One row of the items section: the name, the quantity, the unit price and
/// the extended amount, with the optional <see cref="TaxPercent"/>,
/// <see cref="Discount"/> and <see cref="PackSuffix"/> columns, a note, a
/// short name, a lot number and detail lines printed under the row.
/// </summary>
public sealed class ReceiptLineItem : ReceiptElement
{
    public ReceiptLineItem(
        string name,
        string quantity,
        string unitPrice,
        string amount,
        string? note = null,
        string? shortName = null,
        string? lotNumber = null,
        IReadOnlyList<string>? details = null)
        : base(ReceiptAlignment.Left, ReceiptEmphasis.Normal)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(quantity);
        ArgumentNullException.ThrowIfNull(unitPrice);
        ArgumentNullException.ThrowIfNull(amount);
        Name = name;
        Quantity = quantity;
        UnitPrice = unitPrice;
        Amount = amount;
        Note = note;
        ShortName = shortName;
        LotNumber = lotNumber;
        // A null list becomes empty, so Details is never null and readers can loop over it without
        // a check.
        Details = details ?? [];
    }

    /// <summary>The detail lines printed under the row; empty when there are none.</summary>
    public IReadOnlyList<string> Details { get; }

    public string Name { get; }

    /// <summary>The pack calculation of a weighed line, printed with the row.</summary>
    public string? PackSuffix { get; init; }

    /// <summary>The short name of the item; <c>null</c> when none is printed.</summary>
    public string? ShortName { get; }

    public string Quantity { get; }

    public string UnitPrice { get; }

    public string Amount { get; }

    /// <summary>The line's tax percentage, printed as its own column.</summary>
    public string? TaxPercent { get; init; }

    public string? Discount { get; init; }

    public string? Note { get; }

    /// <summary>The batch or lot number, printed as a small line under the row; <c>null</c> prints nothing.</summary>
    public string? LotNumber { get; }
}

/// <summary>
/// A 2D symbol, centred and taking a whole line; the payload string is the
/// whole of what the square says.
/// </summary>
public sealed class ReceiptQr : ReceiptElement
{
    public ReceiptQr(string payload, ReceiptQrKind kind, string? caption = null)
        : base(ReceiptAlignment.Centre, ReceiptEmphasis.Normal)
    {
        // An empty payload is refused because a square that encodes nothing cannot be scanned.
        ArgumentException.ThrowIfNullOrEmpty(payload);
        Payload = payload;
        Kind = kind;
        Caption = caption;
    }

    public string Payload { get; }

    /// <summary>The designer's square-size toggle.</summary>
    public bool Small { get; init; }

    /// <summary>Which code this is.</summary>
    public ReceiptQrKind Kind { get; }

    /// <summary>The code's own printed caption, one short line under the square — <c>null</c>
    /// prints no caption.</summary>
    public string? Caption { get; }
}

/// <summary>
/// A 1D barcode: the printer draws it from the value and the symbology.
/// </summary>
public sealed class ReceiptBarcode : ReceiptElement
{
    public ReceiptBarcode(string value, BarcodeSymbology symbology)
        : base(ReceiptAlignment.Centre, ReceiptEmphasis.Normal)
    {
        // The value must be non-empty because the printer draws the bars from it.
        ArgumentException.ThrowIfNullOrEmpty(value);
        Value = value;
        Symbology = symbology;
    }

    /// <summary>The code's own value.</summary>
    public string Value { get; }

    public BarcodeSymbology Symbology { get; }
}

/// <summary>
/// A monochrome graphic such as the store logo; how the printer fits it to
/// the stock is the printer model's decision, and bytes never enter the shape.
/// </summary>
public sealed class ReceiptImage : ReceiptElement
{
    public ReceiptImage(MonochromeBitmap bitmap, ReceiptAlignment alignment = ReceiptAlignment.Centre)
        : base(alignment, ReceiptEmphasis.Normal)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        Bitmap = bitmap;
    }

    public MonochromeBitmap Bitmap { get; }
}
