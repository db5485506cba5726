namespace TalroVia.Presentation.ViewModels;

/// <summary>Every action a screen has to put to Brarivan 360.</summary>
/// <remarks>
/// One answer, so the button and the menu item read the same reason and the same timer, and meaning them on one
/// screen cannot quietly disagree with the other.
/// </remarks>
public enum LockedAction
{
    /// <summary>
    /// Each member is one gated action. Adding one adds a case to every screen that switches on
    /// this type.
    /// </summary>
    Returns,
    Exchanges,
    Reprint,
    Void,
    SaleHistory,
    CashMovement,
    OpenDrawer,
    AddProduct,
    BackOffice
}
