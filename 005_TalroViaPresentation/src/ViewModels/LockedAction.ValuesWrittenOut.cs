/*
 * Nine actions that can be locked, from returns to back office.
 */
namespace TalroVia.Presentation.ViewModels;

public enum LockedAction
{
    Returns = 0,
    Exchanges = 1,
    Reprint = 2,
    Void = 3,
    SaleHistory = 4,
    CashMovement = 5,
    OpenDrawer = 6,
    AddProduct = 7,
    BackOffice = 8,
}
