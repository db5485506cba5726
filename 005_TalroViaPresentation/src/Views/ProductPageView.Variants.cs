using Avalonia.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

// Variants as they appear on a product's page: the section's own tab, and the attribute dialog and
// the distribute dialog over the page's own modal shell. Built once from the constructor.
public sealed partial class ProductPageView
{
    private void AddVariantSections()
    {
        // Built once, so each page keeps a single variants tab and a single copy of each dialog
        // for its whole life.
        VariantsSlot.Content = new ProductVariantsTab();

        DialogHost.Children.Add(new VariantAttributeDialog());
        DialogHost.Children.Add(new DistributeStockDialog());
    }
}
