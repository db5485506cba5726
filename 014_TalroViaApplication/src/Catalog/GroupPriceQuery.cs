using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

/// <summary>A paged, searchable look at one group's prices.</summary>
[EditionFeature(Feature.StockKeeping)]
public sealed record GroupPriceQuery(
    Guid GroupUid,
    string Search = "",
    GroupPriceFilter Filter = GroupPriceFilter.All,
    int Limit = 50,
    int Offset = 0,
    IReadOnlyCollection<Guid>? CategoryUids = null,
    Guid? BrandUid = null);
