using Avalonia.Controls;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

// The product page's own section for linking and adding suppliers:
//
//   SuppliersSlot          The Suppliers tab itself.
//   SupplierPanelSlot      The supplier link panel, hidden until it is needed.
public sealed partial class ProductPageView
{
    private void AddProductSupplierSections()
    {
        SuppliersSlot.Content = new ProductSuppliersTab();

        // The panel starts hidden and shows only once a supplier link is opened.
        var panel = new SupplierEditorPanel { IsVisible = false };
        panel.Bind(DataContextProperty, new Avalonia.Data.Binding(nameof(ProductsViewModel.SupplierEditor)));
        panel.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(SupplierEditorViewModel.IsOpen)) { FallbackValue = false });
        SupplierPanelSlot.Content = panel;

        var subscribed = Model;
        void OnSuppliersChanged(object? sender, object? e) => ShowFromTheStart();

        void Follow()
        {
            if (subscribed is { } previous)
                previous.SuppliersChanged -= OnSuppliersChanged;
            subscribed = Model;
            if (Model is { } current)
            {
                _opening = current;
                // The handler is taken off the previous model before it is added here, so each
                // model holds at most one subscription.
                current.SuppliersChanged += OnSuppliersChanged;
            }
        }

        DataContextChanged += (_, _) => Follow();
        // This is also called once directly, because a DataContext that is already set raises no
        // change event.
        Follow();
    }
}
