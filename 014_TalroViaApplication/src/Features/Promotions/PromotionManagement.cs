using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;

namespace TalroVia.Application.Features.Promotions;

/// <param name="Filter">Which slice to return.</param>
/// <param name="Search">Name to match; empty or blank matches every name.</param>
/// <param name="Today">The business day validity is judged on — a report date, not a clock one.</param>
[EditionFeature(Feature.PromotionsAndCampaigns)]
public sealed record PromotionListQuery(
    PromotionListFilter Filter, string Search, DateOnly Today, int PageIndex = 0, int PageSize = 50);

/// <param name="ProductCount">Distinct products registered; a category counts once.</param>
[EditionFeature(Feature.PromotionsAndCampaigns)]
public sealed record PromotionListRow(Promotion Promotion, int ProductCount);

/// <param name="Total">Every row the filter matches, not the page.</param>
[EditionFeature(Feature.PromotionsAndCampaigns)]
public sealed record PromotionListPage(IReadOnlyList<PromotionListRow> Rows, int Total);

/// <param name="DiscountGiven">Zero when nothing sold under it.</param>
/// <param name="HasSales">So an empty figure can be told apart from a real nil sale.</param>
[EditionFeature(Feature.PromotionsAndCampaigns)]
public sealed record PromotionSales(decimal Units, Money DiscountGiven, bool HasSales);

/// <remarks>
/// Identifiers rather than catalog-owned records, so this stays in the application layer without the
/// infrastructure's product and category read models.
/// </remarks>
[EditionFeature(Feature.PromotionsAndCampaigns)]
public sealed record PromotionDetail(
    Promotion Promotion, IReadOnlyList<Guid> ProductUids, PromotionSales Sales);

/// <summary>The values a promotion is opened with.</summary>
[EditionFeature(Feature.PromotionsAndCampaigns)]
public sealed record PromotionSeed(
    string Name,
    string? Description,
    PromotionKind Kind,
    long ScaledPercentage,
    Money? AmountPerUnit,
    IReadOnlyList<Guid> ProductUids,
    int DeviceConditions = 0);
