/*
 * Async product searches for promotions: FindAsync returns a page, while FindAllAsync,
 * DescribeAsync and FindByCodeAsync line up with PromotionFinderAskKind's All, Describe and Code.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public interface IPromotionProductFinder
{
    Task<PromotionFinderPage> FindAsync(PromotionFinderQuery query, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PromotionProductRow>> FindAllAsync(PromotionFinderQuery query, CancellationToken cancellationToken = default);

    /// <summary>
    /// Describe and code lookups take a PromotionWindow; the code lookup returns a nullable row.
    /// </summary>
    Task<IReadOnlyList<PromotionProductRow>> DescribeAsync(
        IReadOnlyCollection<Guid> productUids,
        PromotionWindow window,
        CancellationToken cancellationToken = default);

    Task<PromotionProductRow?> FindByCodeAsync(string code, PromotionWindow window, CancellationToken cancellationToken = default);
}
