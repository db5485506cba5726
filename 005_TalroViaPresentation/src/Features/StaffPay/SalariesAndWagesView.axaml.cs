using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Presentation.Purchases;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// Staff-pay outcome surface: the period's employees with the salary and wage pay booked for them, paged in a table,
/// with summary tiles, the period's displayed total and notices for cut-off rows, double payments and the pay basis.
/// </summary>
[EditionFeature(Feature.StaffPayBasic)]
public sealed partial class SalariesAndWagesView : UserControl
{
    public SalariesAndWagesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The view model arrives through DataContext, so this is null before binding or when another
    /// type is set; handlers then do nothing.
    /// </summary>
    private SalariesAndWagesViewModel? Model => DataContext as SalariesAndWagesViewModel;

    // The back link was clicked.
    private void OnBack(object? sender, RoutedEventArgs e)
    {
        Model?.Back();
    }

    // A row's open action was chosen: open that row's record.
    private void OnOpenDocument(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's DataContext, so the handler fires only for
        // controls inside a row template.
        if ((sender as Control)?.DataContext is SalariesRowViewModel row)
        {
            Model?.OpenDocument(row);
        }
    }
}
