using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// The "Change Selected" dialog's body. The preview is what turns a dialog
/// that could destroy prices in thirty seconds into one where the cashier
/// sees them first.
/// </summary>
[EditionFeature(Feature.BulkEditChange)]
public sealed partial class BulkEditChangeSelectedView : UserControl
{
    public BulkEditChangeSelectedView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null while DataContext is unset or of another type; both button handlers then do nothing
    /// rather than throw.
    /// </summary>
    private BulkEditChangeModel? Model => DataContext as BulkEditChangeModel;

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    /// <summary>
    /// Applying belongs to the model; this view keeps no edit state.
    /// </summary>
    private void OnApply(object? sender, RoutedEventArgs e) => Model?.Apply();
}
