/*
 * Two cut styles, Scissors and Ruler. They are numbered from one, so zero names neither.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelCutStyle
{
    Scissors = 1,
    Ruler = 2,
}
