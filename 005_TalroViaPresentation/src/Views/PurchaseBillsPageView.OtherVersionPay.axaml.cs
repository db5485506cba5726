/*
 * Shows the supplier payment dialog modally when the page's view model requests a payment, then
 * refreshes the bills if that payment was saved.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class PurchaseBillsPageView : UserControl
{
    public PurchaseBillsPageView()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        // Subscribing here ties the pay request to whichever bills view model is assigned as the
        // data context.
        if (DataContext is PurchaseBillsPageViewModel vm)
            vm.PayRequested += OnPayRequested;
    }

    private async void OnPayRequested(object? sender, PaySupplierWindowViewModel? paymentWindowVm)
    {
        if (paymentWindowVm is null)
            return;
        var dialog = new PaySupplierWindow { DataContext = paymentWindowVm };
        var owner = TopLevel.GetTopLevel(this) as Window;
        // With no hosting window the dialog is skipped, and DidSave is read as the view model
        // already holds it.
        if (owner is not null)
            await dialog.ShowDialog(owner);
        if (paymentWindowVm.DidSave)
            _ = ((PurchaseBillsPageViewModel)DataContext!).RefreshAuthorizedAsync();
    }
}
