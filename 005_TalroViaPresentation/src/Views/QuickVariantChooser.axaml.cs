/*
 * Forwards confirm, toggle and cancel events to the variant choice view model and passes filter
 * focus on to the variant list.
 */
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.QuickVariantSelection)]
public sealed partial class QuickVariantChooser : UserControl
{
    public QuickVariantChooser()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Yields null when DataContext is unset or of another type, so each handler below then does
    /// nothing.
    /// </summary>
    private QuickVariantChoiceViewModel? Model => DataContext as QuickVariantChoiceViewModel;

    public void FocusFilter() => VariantList.FocusFilter();

    private void OnVariantConfirm(object? sender, RoutedEventArgs e) => Model?.Confirm();
    private void OnVariantToggle(object? sender, RoutedEventArgs e) => Model?.ToggleHighlighted();
    private void OnVariantCancel(object? sender, RoutedEventArgs e) => Model?.Close();
}
