/*
 * Internal text sizes numbered zero to five. Name is zero and so the default value.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
internal enum RecipeTextSize
{
    Name = 0,
    Hero = 1,
    HeroXl = 2,
    Mid = 3,
    Small = 4,
    Big = 5,
}
