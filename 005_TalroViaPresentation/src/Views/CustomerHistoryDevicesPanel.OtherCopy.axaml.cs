/*
 * Avalonia panel that hands each invoked table row to the CustomerHistoryTab in its data context,
 * which opens it.
 */
using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Serials)]
public sealed partial class CustomerHistoryDevicesPanel : UserControl
{
    public CustomerHistoryDevicesPanel()
    {
        InitializeComponent();
    }

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Nothing happens unless the item is a CustomerHistoryRow and the data context is a
        // CustomerHistoryTab.
        if (e.Item is not CustomerHistoryRow row) return;
        if (DataContext is CustomerHistoryTab tab) tab.Open(row);
    }
}
