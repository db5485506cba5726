using Avalonia.Controls;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Bulk Edit "Change selected" pane: a two-choice Action group, a
/// "What will happen" live preview, and the cancel / apply buttons.
/// </summary>
public sealed partial class BulkEditChangeSelectedView : UserControl
{
    /// <summary>
    /// Null when the DataContext is unset or holds another type, so the Cancel and Apply handlers
    /// then do nothing instead of throwing.
    /// </summary>
    private BulkEditChangeModel? Model => DataContext as BulkEditChangeModel;

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnApply(object? sender, RoutedEventArgs e) => Model?.Apply();
}
