/*
 * Code-behind for a paper-size view: it passes add and archive clicks to the page view model held
 * in DataContext, and sets the first keyboard focus on the roll or sheet list.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Labels;

[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.LabelPrinting)]
public sealed partial class DesignPaperView : UserControl
{
    public DesignPaperView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null whenever DataContext is not a DesignsPageViewModel, so the click handlers then do
    /// nothing.
    /// </summary>
    private DesignsPageViewModel? Model => DataContext as DesignsPageViewModel;

    /// <summary>Focus lands on the chosen roll, else the first roll, else the first sheet.</summary>
    public void FocusDefault()
    {
        // A false result from the roll list moves focus to the sheet list instead.
        if (!DesignsFocus.Items(Rolls))
        {
            DesignsFocus.Items(Sheets);
        }
    }

    private void OnAddSize(object? sender, RoutedEventArgs e)
    {
        Model?.BeginAddSizeAsync();
    }

    private void OnArchiveSize(object? sender, RoutedEventArgs e)
    {
        // The tile is taken from the clicked control's own DataContext; any other sender or
        // context is ignored.
        if (Model == null || (sender as Control)?.DataContext is not PaperTileViewModel tile) return;
        Model.BeginArchiveSize(tile);
    }
}
