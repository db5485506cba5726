/*
 * Forwards confirm, toggle and cancel events to the view model in DataContext and passes filter
 * focus requests on to the variant list.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Sales)]
public sealed partial class QuickVariantChooser : UserControl
{
    public QuickVariantChooser()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read anew on each access; it is null when DataContext holds another type, so the handlers
    /// then do nothing.
    /// </summary>
    private QuickVariantChoiceViewModel? Model => DataContext as QuickVariantChoiceViewModel;

    public void FocusFilter()
    {
        VariantList.FocusFilter();
    }

    private void OnVariantConfirm(object? sender, RoutedEventArgs e)
    {
        Model?.Confirm();
    }

    private void OnVariantToggle(object? sender, RoutedEventArgs e)
    {
        Model?.ToggleHighlighted();
    }

    private void OnVariantCancel(object? sender, RoutedEventArgs e)
    {
        Model?.Close();
    }
}
