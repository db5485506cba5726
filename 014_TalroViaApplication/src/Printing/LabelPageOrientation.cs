/*
 * Upright or turned. Zero, the default, names neither orientation.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelPageOrientation
{
    Upright = 1,
    Turned = 2,
}
