/*
 * Return flow steps numbered from one, find sale first.
 */
namespace TalroVia.Presentation.ViewModels;

public enum ReturnFlowStep
{
    FindSale = 1,
    SelectLines = 2,
    Exchange = 3,
    Settle = 4,
    NoReceiptItems = 5,
}
