/*
 * Fifteen outcomes of saving a promotion, numbered one to fifteen; Applied is one, so a default
 * zero verdict names no outcome.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Features.Promotions;

[EditionFeature(Feature.Promotions)]
public enum SavePromotionVerdict
{
    Applied = 1,
    NoChange = 2,
    NameRequired = 3,
    NameTooLong = 4,
    DiscountInvalid = 5,
    DatesInvalid = 6,
    NoProducts = 7,
    TooManyProducts = 8,
    NotFound = 9,
    PromotionStopped = 10,
    NotADraft = 11,
    EndedAlready = 12,
    ValueLocked = 13,
    CannotStop = 14,
    Conflicts = 15,
}
