/*
 * An internal layout mode, stack or split. Stack is zero, so it is the default.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
internal enum RecipeMode
{
    Stack = 0,
    Split = 1,
}
