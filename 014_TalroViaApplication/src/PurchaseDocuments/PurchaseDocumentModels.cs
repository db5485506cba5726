/*
 * Immutable records carrying everything needed to render a purchase order PDF: business, supplier,
 * dated lines and money totals. Optional amounts and dates are nullable, while optional text
 * fields default to empty strings.
 */
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.PurchaseDocuments;

public sealed record PurchaseDocumentBusiness(string Name, string Address, string Phone, string TaxNumber);
public sealed record PurchaseDocumentParty(string Name, string Phone, string Address = "");
/// <summary>
/// Unit cost and line total are nullable, so a line can be listed without a price.
/// </summary>
public sealed record PurchaseDocumentLine(string ProductName, Quantity Quantity, Money? UnitCost, Money? LineTotal);

public sealed record PurchaseOrderPdfInput
{
    public required PurchaseDocumentBusiness Business { get; init; }
    public required string Number { get; init; }
    public required DateOnly Date { get; init; }
    public DateOnly? ExpectedOn { get; init; }
    public required PurchaseDocumentParty Supplier { get; init; }
    public required IReadOnlyList<PurchaseDocumentLine> Lines { get; init; }
    public required Money Subtotal { get; init; }
    public Money? Discount { get; init; }
    public Money? Tax { get; init; }
    public required Money Total { get; init; }
    /// <summary>
    /// Not required, so an unset count stays zero.
    /// </summary>
    public int UnpricedLines { get; init; }
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public string SupplierNote { get; init; } = string.Empty;
    public string Terms { get; init; } = string.Empty;
    public bool IsDraft { get; init; }
    public required string PreparedBy { get; init; }
    public required DateTimeOffset PreparedAt { get; init; }
    public required DateTimeOffset PrintedAt { get; init; }
}
