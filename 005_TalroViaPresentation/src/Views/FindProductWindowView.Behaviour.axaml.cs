using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// Code-behind for the product finder. It sizes the finder's card against its
/// host, hands focus to the search box when the view model asks for it, and
/// lets the arrow keys walk the suggestions, Enter act on the selected one,
/// and Right and Left open and close a field family from the search box.
/// </summary>
public sealed partial class FindProductWindowView : UserControl
{
    /// <summary>The finder's share of the host it sizes against.</summary>
    private const double Share = 0.8;

    /// <summary>Room kept clear between the card and the host's edges.</summary>
    private const double Room = 32.0;

    /// <summary>The sizes the card does not shrink below unless the host leaves no room for them.</summary>
    private const double LeastWidth = 960.0, LeastHeight = 520.0;

    /// <summary>The area the finder is laid out against when no usable area is given.</summary>
    private static readonly Size WarmArea = new(1366.0, 768.0);

    private readonly Border card;
    private readonly TextBox? searchBox;

    /// <summary>The area the finder is sized against; null until one is reachable.</summary>
    private Control? reference;

    private FindProductWindowViewModel? bound;

    private FindProductWindowView()
    {
        InitializeComponent();

        card = this.FindControl<Border>("Card")!;
        searchBox = this.FindControl<TextBox>("SearchBox");
        OptionGroupItems.ItemTemplate = FilterFieldTemplate;
        DeviceGroupItems.ItemTemplate = FilterFieldTemplate;
        OptionGroupItems.ItemsPanel = PrimaryFiltersPanelTemplate;
        DeviceGroupItems.ItemsPanel = SecondaryFiltersPanelTemplate;
        LooksInLeftItems.ItemTemplate = TipTemplate;
        LooksInRightItems.ItemTemplate = TipTemplate;
        SuggestionItems.ItemTemplate = SuggestionTemplate;

        // Tunnel routing reaches the finder before the focused text box or picker, which would
        // otherwise take the arrows and Enter for themselves.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        AttachedToVisualTree += (_, _) =>
        {
            reference = SizingReference();
            if (reference != null)
                reference.PropertyChanged += OnReferenceChanged;
            Resize();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Unhook so a re-attach elsewhere re-reads the new host.
            if (reference != null)
            {
                reference.PropertyChanged -= OnReferenceChanged;
                reference = null;
            }
        };
        DataContextChanged += (_, _) => Follow(DataContext as FindProductWindowViewModel);
    }

    /// <summary>
    /// A finder over the given view model, with its resizing, keyboard
    /// walking and focus hand-over wired up.
    /// </summary>
    public static FindProductWindowView Kept(FindProductWindowViewModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        // The private constructor has already wired DataContextChanged, so setting the model here
        // subscribes to its focus requests.
        return new() { DataContext = model };
    }

    private FindProductWindowViewModel? Model => DataContext as FindProductWindowViewModel;

    /// <summary>
    /// Refreshes the filter lists and lays the finder out once over its sizing
    /// area without showing it, so a later opening paints from already-realised
    /// trees instead of building them.
    /// </summary>
    public void Warm(Size? area = null)
    {
        // A missing, zero or negative area falls back to the warm-up area.
        var size = area is { Width: > 0, Height: > 0 } a ? a : WarmArea;
        Model?.RefreshFilterLists();
        // The card is sized before measuring so this pass uses the final extents.
        Resize(size);
        Measure(size);
        Arrange(new Rect(size));
    }

    private void Follow(FindProductWindowViewModel? model)
    {
        // The old view model is unhooked before the new one is hooked, so a replaced model no
        // longer pulls focus and rebinding never subscribes twice.
        if (bound != null)
            bound.FocusSearchRequested -= OnFocusSearchRequested;
        bound = model;
        if (bound != null)
            bound.FocusSearchRequested += OnFocusSearchRequested;
    }

    /// <summary>
    /// Focus is posted at Background priority so it lands after pending work; FocusSearch then
    /// checks that the box is visible.
    /// </summary>
    private void OnFocusSearchRequested(object? sender, EventArgs e) =>
        Dispatcher.UIThread.Post(FocusSearch, DispatcherPriority.Background);

    private void FocusSearch()
    {
        if (searchBox is null || !searchBox.IsEffectivelyVisible)
            return;
        // The layout pass runs first so the search box is arranged before it takes focus and
        // selects its text.
        UpdateLayout();
        searchBox.Focus();
        searchBox.SelectAll();
    }

    /// <summary>
    /// The visual the finder is sized against: the nearest modal host the
    /// finder sits in, or the top level otherwise.
    /// </summary>
    private Control? SizingReference()
    {
        foreach (var visual in this.GetVisualAncestors())
            if (visual is ModalHost host)
                return host;
        return TopLevel.GetTopLevel(this);
    }

    private void OnReferenceChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty)
            Resize();
    }

    /// <summary>Sizes the finder against its host once one is known.</summary>
    private void Resize() => Resize(reference?.Bounds.Size ?? default);

    private void Resize(Size area)
    {
        // Nothing is resized while the host has no size yet.
        if (card == null || area.Width <= 0 || area.Height <= 0)
            return;
        // A share of the host, held at the least sizes and kept clear of the host's edges.
        var width = Fit(area.Width, LeastWidth);
        var height = Fit(area.Height, LeastHeight);
        // Equal extents are not written, so an unchanged size does not
        // re-enter the layout.
        if (card.Width != width)
            card.Width = width;
        if (card.Height != height)
            card.Height = height;
    }

    /// <summary>
    /// Example: a 1366 by 768 host gives 1092.8 by 614.4, its 0.8 share, as both exceed the least
    /// sizes. A 900 wide host gives 868, because the 32 of room outranks the 960 least width.
    /// </summary>
    private static double Fit(double area, double least) => Math.Min(area - Room, Math.Max(least, area * Share));

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        var model = Model;
        if (model is not { IsOpen: true })
            return;
        // Add and keep open answers to its key in the keyboard map (Ctrl+Enter unless moved in Settings, Shortcuts).
        if (model.Localiser.Keyboard.Matches(TalroVia.Application.Sales.SalesCommand.FindProductAddAndKeep, TalroVia.Presentation.Sales.SalesKeyMap.Chord(e.Key, e.KeyModifiers)))
        {
            model.Add(keepOpen: true);
            e.Handled = true;
            return;
        }
        // Other keys with modifiers, such as Shift with an arrow, are left to the focused control.
        if (e.KeyModifiers != KeyModifiers.None)
            return;
        // A drop-down's own list walks with the arrows when it is open.
        if (OpenDropDown.Owns(e.Source))
            return;
        var source = e.Source as Visual;
        var inPicker = source?.FindAncestorOfType<ComboBox>(true) != null
            || source?.FindAncestorOfType<PickerBox>(true) != null
            || source?.FindAncestorOfType<MultiPickerBox>(true) != null;
        var inTextBox = source?.FindAncestorOfType<TextBox>(true) != null;
        var inSearch = searchBox != null && source?.FindAncestorOfType<TextBox>(true) == searchBox;
        switch (e.Key)
        {
            case Key.Up when !inPicker:
                model.Move(-1);
                e.Handled = true;
                break;
            case Key.Down when !inPicker:
                model.Move(1);
                e.Handled = true;
                break;
            case Key.Right when inSearch:
                // Only a field family that opens takes the key; otherwise the
                // caret keeps its arrow.
                if (model.OpenFamily())
                    e.Handled = true;
                break;
            // CloseFamily runs only from the search box; when it returns false no case matches and
            // the caret keeps the key.
            case Key.Left when inSearch && model.CloseFamily():
                e.Handled = true;
                break;
            case Key.Escape:
                // Escape closes the finder, as its Close button does.
                model.CloseWindow();
                e.Handled = true;
                break;
            case Key.Enter when inTextBox && !inPicker:
                // A picker commits its own choice; a text box acts on the suggestion.
                model.Enter();
                e.Handled = true;
                break;
        }
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Model?.CloseWindow();

    private void OnAddKeep(object? sender, RoutedEventArgs e) => Model?.Add(keepOpen: true);

    private void OnPrimary(object? sender, RoutedEventArgs e) => Model?.Enter();

    private void OnClearFilters(object? sender, RoutedEventArgs e) => Model?.ClearFilters();

    private void OnSuggestionChosen(object? sender, RoutedEventArgs e)
    {
        // Only a sender whose Tag is a string names a suggestion; any other sender is ignored.
        if (sender is Control { Tag: string name })
            Model?.ChooseSuggestion(name);
    }
}
