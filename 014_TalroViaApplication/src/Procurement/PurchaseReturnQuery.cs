using TalroVia.Core.Editions;

namespace TalroVia.Application.Procurement;

/// <summary>
/// The return archive's filters: one month is the query window, and the optional
/// From/To narrows it.
/// </summary>
[EditionFeature(Feature.PurchaseBilling)]
public sealed record PurchaseReturnQuery
{
    /// <summary>The calendar month whose rows to show.</summary>
    public required DateOnly MonthFrom { get; init; }

    /// <summary>A search text over the returns.</summary>
    public string Search { get; init; } = string.Empty;

    /// <summary>One supplier — the per-supplier return view.</summary>
    public Guid? SupplierUid { get; init; }

    /// <summary>Filters <see cref="PurchaseReturnRow.Reason"/>.</summary>
    public string Reason { get; init; } = string.Empty;

    /// <summary>The optional inclusive range <i>within</i> the month.</summary>
    public DateOnly? From { get; init; }

    /// <summary><inheritdoc cref="From" path="/summary"/> To.</summary>
    public DateOnly? To { get; init; }

    /// <summary>Page start.</summary>
    public int Offset { get; init; }

    /// <summary>Page size.</summary>
    public int Limit { get; init; } = 100;
}
