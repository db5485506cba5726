/*
 * Four quick-variant outcomes, tagged with the Variants edition feature attribute.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Catalog;

[EditionFeature(Feature.Variants)]
public enum QuickVariantsVerdict
{
    Made = 1,
    NotAllowed = 2,
    SkuTaken = 3,
    Failed = 4,
}
