/*
 * Goods-received page modes are List 0, Editor 1 and Document 2, so List is the default.
 */
namespace TalroVia.Presentation.Purchases;

public enum GoodsReceivedMode
{
    List = 0,

    Editor = 1,

    Document = 2
}
