using Avalonia.Controls;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.Customers)]
public sealed partial class CustomerHistoryBoughtPanel : UserControl
{
    public CustomerHistoryBoughtPanel()
    {
        InitializeComponent();
    }

    // Clicking a document expands it into the lines it contained. The panel's
    // own tab, its data context, does the expanding.
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Only expandable document rows toggle; plain lines and fixed documents ignore the click.
        if (e.Item is not CustomerHistoryRow { IsDocument: true, IsExpandable: true } row)
            return;
        if (DataContext is not CustomerHistoryTab tab)
            return;
        // The toggle runs without being awaited, so the handler returns at once and the task is
        // handed to the observer.
        ViewTasks.Observe(tab.ToggleAsync(row), "/_/src/Presentation/Features/PurchaseDocuments/CustomerHistory/CustomerHistoryBoughtPanel.axaml.cs");
    }
}
