/*
 * Where a label's code comes from. Its members and their numbers match LabelCodeValue one for one.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelCodeSource
{
    Barcode = 1,
    Sku = 2,
    Text = 3,
}
