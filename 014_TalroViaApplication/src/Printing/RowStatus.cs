/*
 * The outcome for an internal row. Placed is zero, so an unset status reads as placed.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
internal enum RowStatus
{
    Placed = 0,
    CannotFit = 1,
    NothingToPrint = 2,
}
