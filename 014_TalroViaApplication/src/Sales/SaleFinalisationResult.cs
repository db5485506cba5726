using TalroVia.Core.Monetary;

namespace TalroVia.Application.Sales;

/// <summary>Outcome of submitting a cart for finalisation.</summary>
public readonly record struct SaleFinalisationResult(
    SaleFinalisationVerdict Verdict,
    Guid DocumentUid,
    string BusinessNumber,
    DateOnly BusinessDay,
    int OffendingLineIndex,
    Money Discrepancy)
{
    /// <summary>Instant the sale was confirmed.</summary>
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Reference number of the matched exchange-return line, or empty.</summary>
    public string ExchangeReturnNumber { get; init; } = string.Empty;

    /// <summary>Serial number of the unit involved in the result, or empty.</summary>
    public string OffendingSerialNo { get; init; } = string.Empty;

    /// <summary>Display name of the product behind a refusal, or empty.</summary>
    public string RefusedProductName { get; init; } = string.Empty;

    /// <summary>The MRP each cart line was priced at. Empty when no priced line is on the result;
    /// an entry may be <see langword="null"/> for a line without a comparable price.</summary>
    public IReadOnlyList<Money?> LineMrps { get; init; } = [];

    /// <summary>
    /// ReplayedDocumentUnavailable still counts as a document, because the sale is recorded;
    /// callers that print should check HasPrintableDocument instead.
    /// </summary>
    public bool HasDocument => Verdict is SaleFinalisationVerdict.Completed
        or SaleFinalisationVerdict.Replayed
        or SaleFinalisationVerdict.ReplayedDocumentUnavailable;

    /// <summary>Whether the same document can be printed again on this call. False for
    /// <see cref="SaleFinalisationVerdict.ReplayedDocumentUnavailable"/>: the sale is
    /// recorded, but no copy of it is available to print.</summary>
    public bool HasPrintableDocument =>
        Verdict is SaleFinalisationVerdict.Completed or SaleFinalisationVerdict.Replayed;

    /// <summary>True when no document exists and the submitted cart is the authority again.</summary>
    public bool IsCartIntact => !HasDocument;

    public static SaleFinalisationResult Refused(
        SaleFinalisationVerdict verdict,
        Currency currency,
        int lineIndex = -1,
        Money? discrepancy = null)
    {
        // Every verdict that makes HasDocument true is rejected here, so a result built by this
        // factory always has IsCartIntact true and never offers a document to print.
        if (verdict is SaleFinalisationVerdict.Completed or SaleFinalisationVerdict.Replayed
            or SaleFinalisationVerdict.ReplayedDocumentUnavailable)
        {
            throw new ArgumentException(
                "A refusal cannot carry a successful verdict; the caller would print a receipt for a sale that does not exist (POS-219).",
                nameof(verdict));
        }

        // A refusal carries no document: an empty uid and business number and a default business
        // day. A line index of -1 means no particular line is at fault, and a missing discrepancy
        // becomes zero in the cart's currency, so Discrepancy is never null.
        return new SaleFinalisationResult(verdict, Guid.Empty, string.Empty, default, lineIndex,
            discrepancy ?? Money.Zero(currency));
    }
}
