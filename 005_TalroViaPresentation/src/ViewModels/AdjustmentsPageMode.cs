/*
 * Modes are List 0, the default, then Editor 1 and Document 2, the same numbering
 * GoodsReceivedMode uses.
 */
namespace TalroVia.Presentation.ViewModels;

public enum AdjustmentsPageMode
{
    List = 0,

    Editor = 1,

    Document = 2
}
