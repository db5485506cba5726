using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Sales;

/// <summary>
/// What a return has to be kept as, because the lines alone cannot be.
///
/// Besides the goods, the tax and the total, a return carries the sale it cancels
/// (its UID and number), the customer as the sale carried it, the reason, how much
/// was settled against the customer's khata and how much was refunded, whether it
/// was made without an invoice, and its tax treatment — so that the credit note and
/// the reconciliation never have to work any of it back out afterwards.
/// </summary>
public sealed record ReturnDocument(
    Guid Uid,
    // The return's own number. An empty string for every return written
    // before it existed: there is never a number to guess.
    string BusinessNumber,
    Guid SaleUid,
    string SaleNumber,
    // The customer exactly as the sale carried it, together with the name captured
    // on the sale, rather than looked up again on the strength of the sale's UID.
    Guid CustomerUid,
    string CustomerName,
    string Reason,
    // Request.cs's `ReturnLine`. What each item was billed at the time —
    // not derived from the item's price now, which can differ or be missing.
    IReadOnlyList<ReturnLine> Lines,
    Money Goods,
    Money Tax,
    // Folded back against an open Udhaar bill rather than refunded —
    // neither value writes anything; only the caller knows what it actually did.
    Money SettledToKhata,
    Money Refunded,
    DateTimeOffset OccurredAtUtc,
    bool IsWithoutInvoice)
{
    /// <summary>
    /// Derived on every read rather than stored, so it can never disagree with Goods and Tax.
    /// Refunded and SettledToKhata do not enter into it.
    /// </summary>
    public Money Total => Goods + Tax;

    /// <summary>
    /// Stays an empty string unless an initializer sets it; the constructor never does.
    /// </summary>
    public string TaxTreatment { get; init; } = string.Empty;

    /// <summary>
    /// Init-only and outside the constructor, so a document built without it keeps the default
    /// Guid.
    /// </summary>
    public Guid IdempotencyKey { get; init; }
}
