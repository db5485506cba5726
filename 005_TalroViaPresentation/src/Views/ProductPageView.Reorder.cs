using Avalonia.Controls;

namespace TalroVia.Presentation.Views;

// Stock control as it appears on a product's page: one section over its own tab,
// built once from the constructor.
public sealed partial class ProductPageView
{
    private void AddReorderSections()
    {
        // The stock control tab lives in its slot for the page's whole life.
        StockControlSlot.Content = new ProductStockControlTab();
    }
}
