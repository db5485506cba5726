/*
 * Why a field was left off a label. Two of the four reasons concern only the QR code.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Application.Printing;

[EditionFeature(Feature.BarcodeLabelPrinting)]
public enum LabelLeftOutReason
{
    NoRoom = 1,
    NoValue = 2,
    QrNoRoomBesideBarcode = 3,
    QrTooLarge = 4,
}
