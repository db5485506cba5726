/*
 * Barcode, SKU or text. The names and numbers are the same as LabelCodeSource, so a cast by value
 * pairs same-named members.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelCodeValue
{
    Barcode = 1,
    Sku = 2,
    Text = 3,
}
