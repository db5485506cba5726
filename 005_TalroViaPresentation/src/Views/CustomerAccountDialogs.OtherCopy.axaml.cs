/*
 * Button handlers for the Void and Correct confirmations read the view model from DataContext.
 * Cancel closes the dialog, and each confirm starts its async operation, passing the task to
 * CustomersView.Observe instead of awaiting it.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Confirmation dialogs for the customer-account Void and Correct actions.
/// </summary>
[Core.Editions.EditionFeature(Core.Editions.Feature.CustomerAccounts)]
public sealed partial class CustomerAccountDialogs : UserControl
{
    public CustomerAccountDialogs()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null when DataContext is not a CustomerAccountViewModel, so every handler then does nothing.
    /// </summary>
    private CustomerAccountViewModel? Account => DataContext as CustomerAccountViewModel;

    private void OnCancel(object? sender, RoutedEventArgs e) => Account?.CloseDialog();

    private void OnConfirmVoid(object? sender, RoutedEventArgs e)
    {
        // The event handler returns at once; the pending task goes to Observe.
        if (Account is { } a) CustomersView.Observe(a.ConfirmVoidAsync());
    }

    private void OnConfirmCorrect(object? sender, RoutedEventArgs e)
    {
        if (Account is { } a) CustomersView.Observe(a.CorrectAsync());
    }
}
