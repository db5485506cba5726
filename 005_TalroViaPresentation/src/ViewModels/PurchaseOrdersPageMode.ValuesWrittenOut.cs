/*
 * Purchase orders page modes: list, editor, single order.
 */
namespace TalroVia.Presentation.ViewModels;

public enum PurchaseOrdersPageMode
{
    List = 0,
    Editor = 1,
    Order = 2,
}
