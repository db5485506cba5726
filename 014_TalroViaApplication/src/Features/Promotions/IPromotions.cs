/*
 * Promotion operations exposed as GuardedOperation pairs of request and result types, alongside
 * the rounding mode and today's date.
 */
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public interface IPromotions
{
    RoundingMode RoundingMode { get; }

    DateOnly Today();

    GuardedOperation<SavePromotionRequest, SavePromotionOutcome> Save { get; }

    /// <summary>
    /// Takes a promotion uid and yields a PromotionSeed rather than a saved promotion.
    /// </summary>
    GuardedOperation<Guid, PromotionSeed> Duplicate { get; }

    GuardedOperation<PromotionListQuery, PromotionListPage> List { get; }

    GuardedOperation<Guid, PromotionDetail> View { get; }

    GuardedOperation<PromotionFinderQuery, PromotionFinderPage> Find { get; }

    GuardedOperation<PromotionFinderAsk, IReadOnlyList<PromotionProductRow>> ReadProducts { get; }
}
