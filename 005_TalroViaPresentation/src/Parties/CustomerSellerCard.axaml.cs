using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Parties;

/// <summary>
/// In the CUSTOMER editor's right pane: what this customer "also is" — a supplier, with
/// the balance between you — and, where permitted, the offer to make them one.
/// </summary>
public sealed partial class CustomerSellerCard : UserControl
{
    public CustomerSellerCard()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever the DataContext is unset or of another type, so both handlers do nothing then.
    /// </summary>
    private CustomerSellerViewModel? Model => DataContext as CustomerSellerViewModel;

    private void OnPay(object? sender, RoutedEventArgs e) => Model?.PayThem();

    private void OnMakeSupplier(object? sender, RoutedEventArgs e)
    {
        CustomerSellerViewModel? model = Model;
        if (model is not null)
        {
            // The click handler cannot await, so the running task is handed to ViewTasks to be
            // observed rather than dropped.
            Observe(model.MakeSupplierAsync());
        }
    }

    private static void Observe(Task running) => ViewTasks.Observe(running);
}
