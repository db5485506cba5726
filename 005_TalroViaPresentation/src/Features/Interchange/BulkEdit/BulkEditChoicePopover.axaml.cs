using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

// Choice dropdown for a bulk-edit grid cell; the model supplies the options, the current choice and the typed filter text.
[EditionFeature(Feature.ArticleInterchange)]
public sealed partial class BulkEditChoicePopover : UserControl
{
    /// <summary>
    /// Null until the host sets a BulkEditChoiceModel as DataContext; both handlers then do
    /// nothing.
    /// </summary>
    private BulkEditChoiceModel? Model => DataContext as BulkEditChoiceModel;

    public BulkEditChoicePopover()
    {
        InitializeComponent();
        // Tunnelled, so the arrows and Enter steer the list while the filter box has the keyboard.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        AddHandler(TappedEvent, OnTapped);
    }

    /// <summary>Puts the keyboard in the popover's filter box after the text typed to open it, so the next letter adds to it.</summary>
    public void FocusFilter()
    {
        Filter.Focus();
        Filter.CaretIndex = Filter.Text?.Length ?? 0;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var m = Model;
        // Any held modifier passes the key through unhandled, so Shift+Tab or Ctrl+arrows keep
        // their default behaviour.
        if (m == null || e.KeyModifiers != KeyModifiers.None)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Up: m.Move(-1); e.Handled = true; break;
            case Key.Down: m.Move(1); e.Handled = true; break;
            case Key.Enter: m.Choose(); e.Handled = true; break;
            // Tab is handled here, so focus never leaves the popover by Tab alone.
            case Key.Tab: m.ChooseAndMoveRight(); e.Handled = true; break;
            case Key.Escape:
                // Let the host close the popover.
                RaiseEvent(new RoutedEventArgs(PopoverLayer.CloseRequestedEvent));
                e.Handled = true;
                break;
        }
    }

    private void OnTapped(object? sender, TappedEventArgs e)
    {
        var m = Model;
        if (m == null)
        {
            return;
        }
        // Choose by bound item rather than ListBox index so hover or selection wiring cannot click the wrong row.
        if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is not BulkEditChoiceItem item)
        {
            return;
        }
        m.ChooseItem(item);
        e.Handled = true;
    }
}
