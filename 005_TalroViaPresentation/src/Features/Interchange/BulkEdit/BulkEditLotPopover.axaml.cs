using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>
/// Body of the bulk lot-edit modal: lists the lots, takes a reason, then
/// cancels or applies.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed partial class BulkEditLotPopover : UserControl
{
    public BulkEditLotPopover()
    {
        InitializeComponent();
        // Escape and Enter answer wherever the keyboard is inside the popover.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
    }

    private BulkEditLotModel? Model => DataContext as BulkEditLotModel;

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Cancel();

    private void OnApply(object? sender, RoutedEventArgs e) => Model?.Apply();

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Read once so a DataContext change mid-handler cannot swap models.
        var model = Model;
        // Any modifier (Ctrl, Shift, Alt) skips both shortcuts, so modified Enter or Escape
        // reaches other handlers untouched.
        if (model is null || e.KeyModifiers != KeyModifiers.None) return;
        if (e.Key == Key.Escape)
        {
            model.Cancel();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && model.CanApply)
        {
            // Enter checks CanApply itself because the disabled Apply button does not block the
            // key path.
            model.Apply();
            e.Handled = true;
        }
    }
}
