/*
 * What a promotion save asks for: draft, activate or stop.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum PromotionSaveIntent
{
    SaveDraft = 1,
    Activate = 2,
    Stop = 3,
}
