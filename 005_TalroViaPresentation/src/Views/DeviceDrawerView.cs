/*
 * Code-behind for a drawer control that turns key presses and button clicks into calls on the
 * DeviceDrawerViewModel in its DataContext: saving, closing and copying details to the clipboard.
 * Async tasks are handed to SerialNumbersPageView.Observe instead of being awaited.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.DeviceTracking)]
public sealed partial class DeviceDrawerView : UserControl
{
    /// <summary>
    /// Null when DataContext holds another type, so every handler then does nothing.
    /// </summary>
    private DeviceDrawerViewModel? Model => DataContext as DeviceDrawerViewModel;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Skips keys another handler already took, a closed drawer, or a hidden control.
        if (e.Handled || Model is not { IsOpen: true } viewModel || !IsEffectivelyVisible)
            return;
        if (!viewModel.PageKeys.Matches(TalroVia.Application.Sales.SalesCommand.PageSave, e))
            return;

        // Marked handled before the save starts, so later handlers ignore this key.
        e.Handled = true;
        SerialNumbersPageView.Observe(viewModel.SaveAsync());
    }

    private void OnPrimary(object? sender, RoutedEventArgs e)
    {
        if (Model is { } viewModel)
            SerialNumbersPageView.Observe(viewModel.SaveAsync());
    }

    private void OnSecondary(object? sender, RoutedEventArgs e) => Model?.RequestClose();

    private void OnCopyDetails(object? sender, RoutedEventArgs e)
    {
        if (Model is { } viewModel)
            SerialNumbersPageView.Observe(viewModel.CopyDetailsAsync(text => CopyToClipboard.WriteAsync(this, text)));
    }

    private void OnCloseRequested(object? sender, RoutedEventArgs e) => Model?.RequestClose();
}
