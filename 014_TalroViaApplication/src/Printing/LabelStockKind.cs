/*
 * A label stock is a roll, a pack or custom. It is numbered from one, so zero names none.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelStockKind
{
    Roll = 1,
    Pack = 2,
    Custom = 3,
}
