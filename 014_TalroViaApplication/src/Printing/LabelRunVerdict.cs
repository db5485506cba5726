/*
 * A label run is either queued or refused because there is nothing to print.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelRunVerdict
{
    Queued = 1,
    RefusedNothingToPrint = 2,
}
