/*
 * Binds a pending-purchases page to its view model and passes the suppliers action through to it.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public partial class PurchasesPagePendingView : UserControl
{
    public PurchasesPagePendingView(PurchasesPagePendingViewModel viewModel)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        DataContext = viewModel;
        InitializeComponent();
        // Focus waits for Loaded, when the card is attached. If no Pending card is found, the call
        // is skipped.
        Loaded += (_, _) => this.FindControl<EmptyStateCard>("Pending")?.FocusPrimary();
    }

    private void OnOpenSuppliers(object? sender, RoutedEventArgs e)
        => (DataContext as PurchasesPagePendingViewModel)?.OpenSuppliers();
}
