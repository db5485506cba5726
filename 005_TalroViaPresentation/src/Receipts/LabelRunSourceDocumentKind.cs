/*
 * Label run source documents: GoodsReceived is 1 and StockCount 2.
 */
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Receipts;

[EditionFeature(Feature.Receipts)]
public enum LabelRunSourceDocumentKind
{
    GoodsReceived = 1,

    StockCount
}
