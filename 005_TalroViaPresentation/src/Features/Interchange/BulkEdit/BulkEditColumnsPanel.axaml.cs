using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The column picker for <see cref="BulkEditView"/>.
///
/// <para>It carries its own header (title, summary, close button), a
/// scrolling body and a footer (reset / done). A <c>Star</c> row carries
/// the scroller, so the footer buttons can never be pushed off the bottom
/// of the panel.</para>
/// </summary>
[EditionFeature(Feature.BulkPriceInstantly)]
public sealed partial class BulkEditColumnsPanel : UserControl
{
    public BulkEditColumnsPanel()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Cast fresh on each call rather than cached, so a replaced DataContext is picked up. When it
    /// is not this model, every handler below does nothing.
    /// </summary>
    private BulkEditColumnsPanelModel? Model => DataContext as BulkEditColumnsPanelModel;

    /// <summary>
    /// Both the header close button and the footer Done button route here.
    /// </summary>
    private void OnClose(object? sender, RoutedEventArgs e) => Model?.Close();
    private void OnBeginSaveSet(object? sender, RoutedEventArgs e) => Model?.BeginSaveSet();
    private void OnConfirmSaveSet(object? sender, RoutedEventArgs e) => Model?.ConfirmSaveSet();
    private void OnReset(object? sender, RoutedEventArgs e) => Model?.Reset();

    /// <summary>A set chip: the sender's Tag holds the set's id.</summary>
    private void OnChooseSet(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string id)
            Model?.ChooseSet(id);
    }

    private void OnDeleteSet(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.Tag is string id)
            Model?.DeleteSet(id);
    }
    /// <summary>
    /// The sender's row names the column; -1 moves the column earlier, 1 later.
    /// </summary>
    private void OnMoveEarlier(object? sender, RoutedEventArgs e) => Move(sender, -1);
    private void OnMoveLater(object? sender, RoutedEventArgs e) => Move(sender, 1);

    /// <summary>Moves the column of the row the button stands in.</summary>
    private void Move(object? sender, int delta)
    {
        if ((sender as Control)?.DataContext is BulkEditColumnItem item)
            Model?.Move(item.Spec, delta);
    }
}
