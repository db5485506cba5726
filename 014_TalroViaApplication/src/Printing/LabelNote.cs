/*
 * Notes attached to a label result, numbered from one. Two of the three concern the QR code.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelNote
{
    ShortNameUsed = 1,
    QrNeedsABarcode = 2,
    QrSourceEmpty = 3,
}
