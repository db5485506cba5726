using Avalonia.Controls;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.CustomerHistory)]
public sealed partial class CustomerHistoryBoughtPanel : UserControl
{
    public CustomerHistoryBoughtPanel() => InitializeComponent();

    /// <summary>
    /// Wired from the table's Invoked event in the XAML. Line rows, non-expandable documents and
    /// any DataContext other than CustomerHistoryTab are ignored.
    /// </summary>
    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        // Invoking an expandable document row toggles its line expansion.
        // The async toggle is tracked, not fire-and-forget.
        if (e.Item is CustomerHistoryRow row && row.IsDocument && row.IsExpandable
            && DataContext is CustomerHistoryTab tab)
        {
            ViewTasks.Observe(tab.ToggleAsync(row));
        }
    }
}
