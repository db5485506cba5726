/*
 * Forwards a click on an option button to the bound product details view model, passing along the
 * clicked cell's variant id.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class ProductDetailsBody : UserControl
{

    private void OnOptionChosen(object? sender, RoutedEventArgs e)
    {
        // Does nothing unless the view model is bound and the button's Tag is a grid cell with a
        // non-null VariantUid.
        if (DataContext is not ProductDetailsPanelViewModel vm ||
            sender is not Button { Tag: DetailGridCell { VariantUid: { } variantUid } })
        {
            return;
        }

        vm.ChooseOption(variantUid);
    }
}
