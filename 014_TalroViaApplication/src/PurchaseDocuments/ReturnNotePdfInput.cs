using TalroVia.Core.Monetary;

namespace TalroVia.Application.PurchaseDocuments;

/// <summary>
/// What a return-to-supplier note prints. <see cref="LowersWhatYouOwe"/> and
/// <see cref="MoneyBack"/> split <see cref="Total"/> between the debt it lowers and the money the
/// supplier hands back; the two must add up to the total.
/// </summary>
public sealed record ReturnNotePdfInput
{
    public required PurchaseDocumentBusiness Business { get; init; }
    public required string Number { get; init; }
    public required DateOnly Date { get; init; }
    public required PurchaseDocumentParty Supplier { get; init; }

    /// <summary>
    /// The bill or receipt the goods go back against; empty when the return names none.
    /// </summary>
    public string Against { get; init; } = string.Empty;

    public required IReadOnlyList<PurchaseDocumentLine> Lines { get; init; }
    public required Money Total { get; init; }
    public required Money LowersWhatYouOwe { get; init; }
    public required Money MoneyBack { get; init; }

    /// <summary>
    /// Reason and note default to empty rather than null, so they can be printed without null
    /// checks.
    /// </summary>
    public string Reason { get; init; } = string.Empty;
    public string Note { get; init; } = string.Empty;
    public required string PreparedBy { get; init; }
    public required DateTimeOffset PreparedAt { get; init; }
    public required DateTimeOffset PrintedAt { get; init; }
}
