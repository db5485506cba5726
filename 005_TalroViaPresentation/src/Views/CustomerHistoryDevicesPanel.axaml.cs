using Avalonia.Controls;
using Avalonia.Input;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The customer's devices. Opening a row hands it to the customer history tab.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed partial class CustomerHistoryDevicesPanel : UserControl
{
    public CustomerHistoryDevicesPanel() => InitializeComponent();

    /// <summary>
    /// Rows of any other type, or a data context that is not a CustomerHistoryTab, are ignored, so
    /// invoking a row before the tab is bound does nothing.
    /// </summary>
    private void OnRowInvoked(object sender, BrarivanTableItemInvokedEventArgs e)
    {
        if (e.Item is CustomerHistoryRow row && DataContext is CustomerHistoryTab tab)
            tab.Open(row);
    }
}
