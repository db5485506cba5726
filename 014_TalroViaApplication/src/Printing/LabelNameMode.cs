/*
 * Whether a label names the product in full or by its main product.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelNameMode
{
    FullName = 1,
    MainProduct = 2,
}
