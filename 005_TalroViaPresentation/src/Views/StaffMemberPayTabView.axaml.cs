using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Features.StaffPay;

namespace TalroVia.Presentation.Views;

/// <summary>The pay-history' sortable table and the "changes the pay" link; code-behind owns both
/// because the table's request-a-sort seam and the row model stay code - no bindings box in
/// BrarivanTable (SHELL-025, the precedent TerminalProductListTabView and StaffWorkHistoryView keep).</summary>
[EditionFeature(Feature.Staff)]
public sealed partial class StaffMemberPayTabView : UserControl
{
    public StaffMemberPayTabView() => InitializeComponent();

    /// <summary>
    /// The view model orders the rows itself; the table only reports the direction requested.
    /// </summary>
    private void OnHistorySortRequested(object? sender, BrarivanTableSortRequestedEventArgs e)
    {
        (DataContext as StaffMemberPayTabViewModel)?.SortHistory(e.Direction);
        // Marked handled even when no view model is attached, so every request ends here.
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing while the DataContext is not a StaffMemberPayTabViewModel.
    /// </summary>
    private void OnChange(object? sender, RoutedEventArgs e)
        => (DataContext as StaffMemberPayTabViewModel)?.BeginChange();
}
