/*
 * A product template or a shelf-edge template. ShelfEdge is 2 here but 14 in LabelFormat.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelTemplateKind
{
    Product = 1,
    ShelfEdge = 2,
}
