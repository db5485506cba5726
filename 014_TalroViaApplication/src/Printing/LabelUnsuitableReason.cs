/*
 * Why a label is judged unsuitable. QrTooLarge carries 4 here, the same number as
 * LabelLeftOutReason.QrTooLarge.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelUnsuitableReason
{
    PaperTooSmall = 1,
    NoBarcodeFits = 2,
    NoRoomAtSixPoints = 3,
    QrTooLarge = 4,
}
