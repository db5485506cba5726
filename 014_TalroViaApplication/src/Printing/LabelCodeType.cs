/*
 * The symbologies a label code can use. Auto is zero, so an unset value reads as Auto.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelCodeType
{
    Auto = 0,
    Ean13 = 1,
    UpcA = 2,
    Ean8 = 3,
    Code128 = 4,
    Qr = 5,
}
