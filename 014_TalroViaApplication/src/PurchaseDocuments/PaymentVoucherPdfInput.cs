using TalroVia.Core.Monetary;

namespace TalroVia.Application.PurchaseDocuments;

/// <summary>
/// What a supplier payment voucher prints. <see cref="Amount"/> is the bills in
/// <see cref="Cleared"/> plus <see cref="AdvanceKept"/>, the part left on account.
/// </summary>
public sealed record PaymentVoucherPdfInput
{
    public required PurchaseDocumentBusiness Business { get; init; }
    public required string Number { get; init; }
    public required DateOnly Date { get; init; }
    public required PurchaseDocumentParty Supplier { get; init; }
    public required Money Amount { get; init; }
    public required string Method { get; init; }

    /// <summary>
    /// The drawer or account the money left from; empty when not stated.
    /// </summary>
    public string PaidFrom { get; init; } = string.Empty;
    public string Reference { get; init; } = string.Empty;

    /// <summary>
    /// The bills this payment clears; empty for a pure advance.
    /// </summary>
    public IReadOnlyList<PurchaseClearedBill> Cleared { get; init; } = Array.Empty<PurchaseClearedBill>();

    /// <summary>
    /// The part of the payment not applied to any bill; null counts as zero.
    /// </summary>
    public Money? AdvanceKept { get; init; }
    public string Note { get; init; } = string.Empty;
    public required string PreparedBy { get; init; }
    public required DateTimeOffset PreparedAt { get; init; }
    public required DateTimeOffset PrintedAt { get; init; }
}
