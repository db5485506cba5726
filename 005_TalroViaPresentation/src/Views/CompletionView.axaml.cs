/*
 * Shows the completion screen bound to a CompletionViewModel. A button handler raises
 * NewSaleRequested for the owner to act on. Pressing a destination row hands that row's
 * destination and printer to the view model.
 */
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Controls;
using TalroVia.Presentation.ViewModels;
using System;

namespace TalroVia.Presentation.Views;

public sealed partial class CompletionView : UserControl
{
    public CompletionView(CompletionViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
    }

    public event EventHandler? NewSaleRequested;

    private void OnNewSale(object? sender, RoutedEventArgs e)
    {
        NewSaleRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnDestinationPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses from a control whose Tag isn't a destination row, or made when no
        // CompletionViewModel is the DataContext, are ignored and left unhandled.
        if (sender is not Control control ||
            control.Tag is not CompletionDestinationRowViewModel destination ||
            DataContext is not CompletionViewModel viewModel)
        {
            return;
        }

        viewModel.PerformAsync(destination.Destination, destination.PrinterUid);
        e.Handled = true;
    }
}
