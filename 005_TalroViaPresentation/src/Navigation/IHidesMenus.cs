namespace TalroVia.Presentation.Navigation;

/// <summary>
/// A page that takes over the window — the catalogue studio, a price list made for print —
/// hides the title bar's menus while it is open.
/// </summary>
public interface IHidesMenus
{
    /// <summary>
    /// Defaults to hiding; a page that hides menus only at times overrides both this and the event.
    /// </summary>
    bool HidesMenus => true;

    /// <summary>
    /// The default accessors ignore handlers, since the default value never changes.
    /// </summary>
    event EventHandler HidesMenusChanged { add { } remove { } }
}
