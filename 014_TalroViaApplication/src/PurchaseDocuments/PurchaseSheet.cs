using System.Collections.Generic;

namespace TalroVia.Application.PurchaseDocuments;

/// <summary>A table header cell: its caption, its share of the row as a whole-number
/// percentage, and whether its figures sit at the right edge.</summary>
public sealed record PurchaseSheetColumn(string Header, int WidthPercent, bool RightAligned);

/// <summary>
/// The per-row trail made printable on the landscape sheet: the column headers and
/// one row of cell text per purchase line.
/// </summary>
public sealed record PurchaseSheetTable(
    IReadOnlyList<PurchaseSheetColumn> Columns,
    IReadOnlyList<IReadOnlyList<string>> Rows);

/// <summary>
/// One right-aligned total the totals column shows on the sheet.
/// </summary>
public sealed record PurchaseSheetTotal(string Label, string Value, bool Strong);

/// <summary>
/// A wrapped block below the sheet's band: the payment history lines under
/// <c>Payment history</c>, or the purchase's notes under <c>Note</c>.
/// </summary>
public sealed record PurchaseSheetBlock(string Heading, string Text);

/// <summary>
/// A purchase's landscape sheet — presentation-only: every figure, caption and
/// phrase is assembled ahead of time, so the sheet itself computes nothing.
/// </summary>
public sealed record PurchaseSheet
{
    /// <summary><c>Purchase order</c> / <c>Purchase invoice</c>.</summary>
    public required string Title { get; init; }

    /// <summary><c>PO-20260110030000-0001</c> / <c>PINV-20260110030000-0001</c>.</summary>
    public required string Number { get; init; }

    /// <summary>An order's status or an invoice's <c>POSTED</c> / <c>REVISED</c>,
    /// painted as a watermark when <see cref="StatusAsWatermark"/>.</summary>
    public string Status { get; init; } = string.Empty;

    /// <summary>True where the status is a watermark on the band rather than a
    /// printed line.</summary>
    public bool StatusAsWatermark { get; init; }

    /// <summary>The shop's name line.</summary>
    public required string ShopName { get; init; }

    /// <summary>The shop's other contact lines (phone, email, trade discount).</summary>
    public IReadOnlyList<string> ShopDetails { get; init; } = System.Array.Empty<string>();

    /// <summary>The document's key–value facts (supplier, order, receipt, invoice,
    /// amounts, created, completed/cancelled/posted).</summary>
    public IReadOnlyList<PurchaseSheetField> Facts { get; init; } = System.Array.Empty<PurchaseSheetField>();

    /// <summary>The header over the party block.</summary>
    public required string PartyHeading { get; init; }

    /// <summary>The supplier's name.</summary>
    public required string PartyName { get; init; }

    /// <summary>The supplier's other detail lines.</summary>
    public IReadOnlyList<string> PartyDetails { get; init; } = System.Array.Empty<string>();

    /// <summary>The figure fields shown on the sheet.</summary>
    public IReadOnlyList<PurchaseSheetField> Figures { get; init; } = System.Array.Empty<PurchaseSheetField>();

    /// <summary>
    /// The explanatory sentences the band rests on.
    /// </summary>
    public IReadOnlyList<string> Sentences { get; init; } = System.Array.Empty<string>();

    /// <summary>The caption over the table: <c>Order lines</c> / <c>Invoice
    /// lines</c>.</summary>
    public string TableHeading { get; init; } = string.Empty;

    /// <summary>The per-row trail (absent on an invoice carrying no lines).</summary>
    public PurchaseSheetTable? Table { get; init; }

    /// <summary>The totals column: an order's ordered-worth breakdown or an
    /// invoice's grand total.</summary>
    public IReadOnlyList<PurchaseSheetTotal> Totals { get; init; } = System.Array.Empty<PurchaseSheetTotal>();

    /// <summary>Wrapped blocks under the band — an invoice's payment history and
    /// note.</summary>
    public IReadOnlyList<PurchaseSheetBlock> Blocks { get; init; } = System.Array.Empty<PurchaseSheetBlock>();

    /// <summary><c>Prepared by</c> / <c>Approved by</c> / <c>Supplier signature</c>
    /// lines.</summary>
    public IReadOnlyList<string> Signatures { get; init; } = System.Array.Empty<string>();

    /// <summary>Who made it and when.</summary>
    public required string MadeLine { get; init; }

    /// <summary>The bottom reference line.</summary>
    public required string Reference { get; init; }

    /// <summary>The app-generated page caption.</summary>
    public required string PageCaption { get; init; }

    /// <summary>The suggested file name stem (the number): the exported PDF is
    /// named for it.</summary>
    public required string FileStem { get; init; }
}
