namespace TalroVia.Presentation.ViewModels;

/// <remarks>
/// Explicit values, because <c>PurchaseOrdersPageViewModel.Title()</c> reads each case by this
/// constant -- a member added above one of these would otherwise quietly retitle the page.
/// </remarks>
public enum PurchaseOrdersPageMode
{
    /// <summary>The list of orders, and the screen's only way in.</summary>
    List = 0,

    /// <summary>Writing an order, whether a new one or a saved one being changed.</summary>
    Editor = 1,

    /// <summary>An order, looked at rather than written -- saved, or sent to the supplier on paper.</summary>
    Order = 2
}
