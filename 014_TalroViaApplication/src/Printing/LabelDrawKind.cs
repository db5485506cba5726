/*
 * The four kinds of thing a label draws: text, bars, an image or a QR code.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelDrawKind
{
    Text = 1,
    Bars = 2,
    Image = 3,
    Qr = 4,
}
