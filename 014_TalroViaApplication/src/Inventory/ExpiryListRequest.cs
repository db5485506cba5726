using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>One page of the expiry view: a location, a sort, a filter, a search, and paging.</summary>
[EditionFeature(Feature.Pharmacy)]
public sealed record ExpiryListRequest
{
    /// <summary>
    /// Upper bound on PageSize for one page of the expiry view.
    /// </summary>
    public const int MaximumPageSize = 200;

    public Guid? LocationUid { get; init; }

    public Guid? ProductUid { get; init; }

    public ExpiryListOrder Order { get; init; }

    public ExpiryListFilter Filter { get; init; }

    public string Search { get; init; } = string.Empty;

    public int PageIndex { get; init; }

    /// <summary>
    /// The default of 50 stays below MaximumPageSize; the alert source sets its own smaller size.
    /// </summary>
    public int PageSize { get; init; } = 50;
}
