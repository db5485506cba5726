/*
 * Supplies the product variants tab's parameterless constructor, which builds the controls
 * declared in its markup.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.ProductsVariants)]
public sealed partial class ProductVariantsTab : UserControl
{
    public ProductVariantsTab()
    {
        InitializeComponent();
    }
}
