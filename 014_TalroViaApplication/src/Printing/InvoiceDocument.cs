using System.Collections.Immutable;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

/// <summary>A sale invoice reduced to what the invoice layout draws.</summary>
[EditionFeature(Feature.PartyAccounts)]
public sealed record InvoiceDocument
{
    /// <summary>
    /// Required members must be set in every object initializer; the others default to empty text
    /// or an empty list rather than null.
    /// </summary>
    public required Guid DocumentUid { get; init; }
    public required string BusinessNumber { get; init; }
    public required string Title { get; init; }
    public string Band { get; init; } = string.Empty;

    public required string SellerName { get; init; }

    /// <summary>The seller's address, contact and tax registrations, one per line.</summary>
    public IReadOnlyList<string> SellerDetails { get; init; } = [];

    /// <summary>The mark the seller chose for a document (optional; <c>null</c> draws none).</summary>
    public InvoiceLogo? Logo { get; init; }

    public IReadOnlyList<InvoiceField> Facts { get; init; } = [];

    public required string BillToHeading { get; init; }
    public required string BillToName { get; init; }
    public IReadOnlyList<string> BillToDetails { get; init; } = [];

    public required string PaymentsHeading { get; init; }
    public IReadOnlyList<InvoiceField> Payments { get; init; } = [];

    public required InvoiceColumns Columns { get; init; }
    /// <summary>
    /// Record equality compares this and every other list by reference, so two documents holding
    /// equal lines in separate list instances are not equal.
    /// </summary>
    public IReadOnlyList<InvoiceLine> Lines { get; init; } = [];

    /// <summary>
    /// Held as text, so the count is formatted before it gets here.
    /// </summary>
    public string ItemCount { get; init; } = string.Empty;

    public IReadOnlyList<InvoiceTotal> Totals { get; init; } = [];

    /// <summary>
    /// The part filled with a sale-return document: what came back sits here.
    /// Absent on an ordinary sale invoice.
    /// </summary>
    public string ReturnedHeading { get; init; } = string.Empty;
    /// <summary>
    /// These belong with ReturnedHeading in the sale-return block and stay empty on an ordinary
    /// sale invoice.
    /// </summary>
    public string ReturnedAgainst { get; init; } = string.Empty;
    public IReadOnlyList<InvoiceLine> ReturnedLines { get; init; } = [];
    public IReadOnlyList<InvoiceField> ReturnedSummary { get; init; } = [];

    /// <summary>The voucher the return produced ("Refund", "Credit Note"); empty draws none.</summary>
    public string VoucherHeading { get; init; } = string.Empty;
    /// <summary>
    /// Rows of the voucher named by VoucherHeading.
    /// </summary>
    public IReadOnlyList<InvoiceField> VoucherRows { get; init; } = [];

    public string AmountInWordsLabel { get; init; } = string.Empty;
    public string AmountInWords { get; init; } = string.Empty;

    public IReadOnlyList<string> Notices { get; init; } = [];

    public string BarcodeValue { get; init; } = string.Empty;
    public string Footer { get; init; } = string.Empty;
    public string PageCaption { get; init; } = string.Empty;

    /// <summary>What the layout draws the cells with; <see cref="InvoiceMetrics.Standard"/> unless a design is chosen.</summary>
    public InvoiceMetrics Metrics { get; init; } = InvoiceMetrics.Standard;
}
