using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Views;

/// <summary>
/// A filterable, scrolling list of merchandise choices with a type-ahead box
/// above it. The owner binds the rows and the selection.
///
/// Double-tap on the list raises ChoiceActivated; the owner reads the
/// selection it already binds. `AllowsSeveral` switches the list into
/// multi-select: there a single tap on a row raises RowToggled instead and
/// double-tap stays silent. A tap on the empty area under the rows never
/// raises RowToggled.
/// </summary>
[EditionFeature(Feature.Retail)]
public sealed partial class VariantChoiceListView : UserControl
{
    /// <summary>
    /// Both events bubble, so an ancestor can handle them without a direct subscription.
    /// </summary>
    public static readonly RoutedEvent<RoutedEventArgs> ChoiceActivatedEvent =
        RoutedEvent.Register<VariantChoiceListView, RoutedEventArgs>(
            nameof(ChoiceActivated), RoutingStrategies.Bubble);

    public static readonly RoutedEvent<RoutedEventArgs> RowToggledEvent =
        RoutedEvent.Register<VariantChoiceListView, RoutedEventArgs>(
            nameof(RowToggled), RoutingStrategies.Bubble);

    public static readonly StyledProperty<bool> AllowsSeveralProperty =
        AvaloniaProperty.Register<VariantChoiceListView, bool>(nameof(AllowsSeveral));

    public VariantChoiceListView()
    {
        InitializeComponent();
    }

    /// <summary>Puts the keyboard in the filter box, so typing narrows the variants at once.</summary>
    public void FocusFilter() => VariantFilterBox.Focus();

    public event EventHandler<RoutedEventArgs> ChoiceActivated
    {
        add => AddHandler(ChoiceActivatedEvent, value);
        remove => RemoveHandler(ChoiceActivatedEvent, value);
    }

    public event EventHandler<RoutedEventArgs> RowToggled
    {
        add => AddHandler(RowToggledEvent, value);
        remove => RemoveHandler(RowToggledEvent, value);
    }

    /// <summary>
    /// The row position a keystroke presses, 1–9 — `null` for any other
    /// key. Numpad and the digit row agree.
    /// </summary>
    public static int? PositionOf(Key key)
    {
        // Only 1–9 map, so rows past the ninth have no key; 0 and letters give null.
        return key switch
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

    public bool AllowsSeveral
    {
        get => GetValue(AllowsSeveralProperty);
        set => SetValue(AllowsSeveralProperty, value);
    }

    private void OnListDoubleTapped(object? sender, TappedEventArgs e)
    {
        // In multi-select a double-tap also arrives as two taps that each toggled a row, so
        // confirming here would act on a selection the cashier was still changing.
        if (AllowsSeveral)
            return;

        RaiseEvent(new RoutedEventArgs(ChoiceActivatedEvent, this));
    }

    private void OnListTapped(object? sender, TappedEventArgs e)
    {
        // In single-select the ListBox's own selection binding already handles a tap; only
        // multi-select needs the extra RowToggled signal.
        if (!AllowsSeveral)
            return;

        // A tap on the empty area below the rows has no ListBoxItem ancestor, so it must not
        // toggle anything; a non-Visual source is treated the same way.
        if (e.Source is not Visual { } source
            || source.FindAncestorOfType<ListBoxItem>() is null)
        {
            return;
        }

        // The args carry no row; handlers read which row changed from the selection the owner
        // binds.
        RaiseEvent(new RoutedEventArgs(RowToggledEvent, this));
    }
}
