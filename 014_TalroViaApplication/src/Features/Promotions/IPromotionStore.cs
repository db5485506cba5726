/*
 * Reads promotions, their product uids and list pages, and saves writes.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public interface IPromotionStore
{
    Promotion? Find(Guid uid);

    IReadOnlyList<Guid> ProductsOf(Guid uid);

    PromotionListPage Page(PromotionListQuery query);

    /// <summary>
    /// Save takes a refuse callback mapping a promotion and a flag to an optional
    /// SavePromotionVerdict.
    /// </summary>
    PromotionSaveResult Save(PromotionWrite write, Func<Promotion, bool, SavePromotionVerdict?> refuse);
}
