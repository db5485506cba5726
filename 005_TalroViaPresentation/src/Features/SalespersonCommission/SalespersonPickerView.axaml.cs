/*
 * Lets the user choose a salesperson by tapping a list row or pressing a digit key. Both handlers
 * take the model from the current DataContext and do nothing unless it is a
 * SalespersonChooserModel. A tap resolves to its row through the enclosing ListBoxItem, and a key
 * resolves to a number from 1 to 9 passed to PickNumber.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.SalespersonCommission;

/// <summary>Salesperson list with a filter box. Tap a row or type its number to choose.</summary>
[EditionFeature(Feature.SellCommission)]
public sealed partial class SalespersonPickerView : UserControl
{
    private SalespersonChooserModel? followed;

    public SalespersonPickerView() => InitializeComponent();

    private SalespersonChooserModel? Model => DataContext as SalespersonChooserModel;

    private void OnListTapped(object? sender, TappedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if (e.Source is not Visual visual) return;
        // Searches upward from the tapped element, including the element itself, so a tap on any
        // child of a row still reaches its ListBoxItem.
        var item = visual.FindAncestorOfType<ListBoxItem>(true);
        if (item?.DataContext is SalespersonRow row)
        {
            model.Choose(row);
            e.Handled = true;
        }
    }

    // Typing a digit picks the row with that number.
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        // Key presses held with Ctrl, Alt or Shift are left for other handlers.
        if (model is null || e.KeyModifiers != KeyModifiers.None) return;
        if (DigitOf(e.Key) is not { } number) return;
        e.Handled = true;
        model.PickNumber(number);
    }

    /// <summary>
    /// Zero and every other key map to null, so only 1 to 9 can pick a row.
    /// </summary>
    private static int? DigitOf(Key key) => key switch
    {
        Key.D1 or Key.NumPad1 => 1,
        Key.D2 or Key.NumPad2 => 2,
        Key.D3 or Key.NumPad3 => 3,
        Key.D4 or Key.NumPad4 => 4,
        Key.D5 or Key.NumPad5 => 5,
        Key.D6 or Key.NumPad6 => 6,
        Key.D7 or Key.NumPad7 => 7,
        Key.D8 or Key.NumPad8 => 8,
        Key.D9 or Key.NumPad9 => 9,
        _ => null,
    };
}
