/*
 * Barcode label intent kinds numbered 1 to 9, tagged with the Receipts edition feature attribute;
 * zero names no kind.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Navigation;

[EditionFeature(Feature.Receipts)]
public enum BarcodeLabelsIntentKind
{
    OpenPrint = 1,

    PrintProducts,

    PrintGoodsReceived,

    PrintCount,

    OpenDesigns,

    NewDesign,

    EditDesign,

    PrintPromotion,

    PrintDevices
}
