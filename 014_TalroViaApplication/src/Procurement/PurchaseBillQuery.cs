using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;

namespace TalroVia.Application.Procurement;

/// <summary>
/// What the purchase ledger asks about.
/// </summary>
/// <remarks>
/// &lt;see cref="AsOfUtc"/> is the moment the screen resolved against, and the list honours it: a bill settled
/// after the screen was drawn is not subtracted from it, so paging cannot drift behind an amendment.
/// </remarks>
[EditionFeature(Core.Editions.Feature.Purchasing)]
public sealed record PurchaseBillQuery
{
    /// <summary>The moment the question is asked at.</summary>
    public required DateTimeOffset AsOfUtc { get; init; }

    /// <summary>One supplier's bills; <see langword="null"/> for all of them.</summary>
    public Guid? SupplierUid { get; init; }

    /// <summary>Which <see cref="BillStatus"/>es to keep; empty for every status.</summary>
    public IReadOnlyList<BillStatus> Statuses { get; init; } = Array.Empty<BillStatus>();

    /// <summary>Bill date, inclusive; <see langword="null"/> lower-bounds nothing.</summary>
    public DateOnly? From { get; init; }

    /// <summary>Bill date, inclusive; <see langword="null"/> upper-bounds nothing.</summary>
    public DateOnly? To { get; init; }

    /// <summary>Lowest bill total, inclusive; <see langword="null"/> does not mention it.</summary>
    public Money? MinimumTotal { get; init; }

    /// <summary>Highest bill total, inclusive; <see langword="null"/> does not mention it.</summary>
    public Money? MaximumTotal { get; init; }

    /// <summary>Bill number, partial; empty disables.</summary>
    public string Search { get; init; } = string.Empty;

    /// <summary>Rows skipped, for the page after the first.</summary>
    public int Offset { get; init; }

    /// <summary>
    /// Longest page a screen may ask for. The export asks for the same default list, so 100 is what the file
    /// contains too — raise it and both change together.
    /// </summary>
    public int Limit { get; init; } = 100;

    /// <summary>Lists in this order: oldest bill first rather than newest.</summary>
    public bool OldestFirst { get; init; }

    /// <summary>Only the rows are wanted.</summary>
    public bool RowsOnly { get; init; }
}
