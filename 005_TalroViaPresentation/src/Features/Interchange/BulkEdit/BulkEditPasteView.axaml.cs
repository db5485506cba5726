using Avalonia.Controls;
using Avalonia.Interactivity;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Dialog body for the bulk edit paste preview - where the pasted grid lands,
/// how columns map, and a preview of the pasted rows with their errors
/// before anything is written.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Interchange)]
public sealed partial class BulkEditPasteView : UserControl
{
    public BulkEditPasteView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolved on each call rather than cached, so a DataContext swapped after construction is
    /// still the one Cancel and Apply reach; null when the context isn't a BulkEditPasteModel.
    /// </summary>
    private BulkEditPasteModel? Model => DataContext as BulkEditPasteModel;

    /// <summary>
    /// Does nothing when no model is bound.
    /// </summary>
    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnApply(object? sender, RoutedEventArgs e) => Model?.Apply();
}
