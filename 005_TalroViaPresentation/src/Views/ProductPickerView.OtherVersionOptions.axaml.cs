using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Reusable autocomplete the cashier uses to pick a product for a sale.
/// Renders the matched substring inside each result
/// (via the <see cref="HighlightText"/> control).
/// Keyboard: Enter selects, Esc closes, F2 clears.
/// </summary>
public partial class ProductPickerView : UserControl
{

    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Runs for each newly assigned ProductPickerViewModel; other DataContext types are
        // ignored.
        if (DataContext is ProductPickerViewModel vm) vm.AttachWindow();
    }

    private void OnOptionsKeyDown(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ProductPickerViewModel vm) return;
        switch (e.Key)
        {
            case Key.Enter:
                vm.SelectHighlightedCommand.Execute(null);
                // Marked handled so parent controls don't also act on these keys.
                e.Handled = true;
                break;
            case Key.Escape:
                vm.CloseCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.F2:
                vm.ClearSelectionCommand.Execute(null);
                e.Handled = true;
                break;
            case Key.Down:
                // Reassigns SearchText to its current value so the view model's setter runs again,
                // only when options exist and the list is closed. Handled is left unset, so Down
                // still reaches other handlers.
                if (vm.Options.Count > 0 && !vm.IsOpen) vm.SearchText = vm.SearchText;
                break;
        }
    }

    private void OnOptionPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is not ProductPickerViewModel vm) return;
        // The pressed control's DataContext is the option its chip is bound to; other senders are
        // ignored.
        if (sender is not Control { DataContext: PickerOption opt }) return;
        var idx = vm.Options.IndexOf(opt);
        // If the option is no longer in Options, Highlighted keeps its value.
        if (idx >= 0) vm.Highlighted = idx;
        vm.SelectHighlightedCommand.Execute(null);
        e.Handled = true;
    }

    /// <summary>Horizontal panel that lays out the option chips.</summary>
    private static StackPanel BuildOptionsPanel() => new()
    {
        Orientation = Orientation.Horizontal,
        Spacing = 6
    };

    /// <summary>Chip showing one option with its highlighted segments.</summary>
    private static Border BuildOptionChip()
    {
        var text = new HighlightText { TextWrapping = TextWrapping.NoWrap };
        text.Bind(HighlightText.SegmentsProperty, new Binding("Segments"));
        // Bound through the resource observable, so the size follows later changes to that
        // resource.
        text.Bind(TextBlock.FontSizeProperty, text.GetResourceObservable("BrarivanFontBodySmall"));

        var chip = new Border { Child = text };
        chip.Classes.Add("option-chip");
        return chip;
    }
}
