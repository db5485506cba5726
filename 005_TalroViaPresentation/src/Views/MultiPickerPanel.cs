using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

public sealed partial class MultiPickerPanel : TemplatedControl
{
    private const string ListPart = "PART_List";
    private const string SearchPart = "PART_Search";
    private const string ClearPart = "PART_Clear";
    private const string DonePart = "PART_Done";
    private const string ActionPart = "PART_Action";

    // The fixed number of rows the surface is prepared with.
    private const int PreparedRows = 8;

    private MultiPickerModel? followed;
    private ListBox? list;
    private TextBox? search;
    private Point? lastPointer;
    private bool pointerDriven;

    private const double TickColumn = 40d;
    private const double TitleGap = 8d;
    private const double TrailingEdge = 12d;
    private const double DetailMaxWidth = 140d;
    private const double ListChrome = 36d;

    public MultiPickerPanel()
    {
        // Tunnel routing lets the panel take Up, Down, Enter and Escape before the search box or
        // list handles them, so the arrows move the highlight instead of the caret or the list's
        // own selection.
        AddHandler(InputElement.KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel);
        // Clicks from the template's buttons bubble up to this one handler, which tells them apart
        // by part name.
        AddHandler(Button.ClickEvent, OnClick, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    public ListBox? List => list;

    public TextBox? SearchBox => search;

    private MultiPickerModel? Model => DataContext as MultiPickerModel;

    // Every MultiPicker trigger prepares this one panel. It starts with eight
    // blank rows, and every field then rebinds it to its own model. A picker
    // that is still open is left alone.
    public static void PrepareIn(PopoverLayer layer)
    {
        ArgumentNullException.ThrowIfNull(layer);

        if (layer.OpenSurface is not null)
        {
            return;
        }

        MultiPickerPanel panel = layer.Surface(() => new MultiPickerPanel());

        // A fresh empty model rather than the previous field's rows.
        MultiPickerModel model = new();
        model.SetOptions(Enumerable.Range(0, PreparedRows).Select(index => new PickerOption(index, string.Empty)));
        panel.DataContext = model;

        layer.Prepare(panel);
    }

    public void FocusSearch()
    {
        if (search is null)
        {
            return;
        }

        search.Focus();
        // The caret goes after any text already typed, or to 0 when the box is empty or null.
        search.CaretIndex = search.Text?.Length ?? 0;
    }

    protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
    {
        base.OnApplyTemplate(e);

        // A reapplied template would otherwise leave the old list's handlers attached, and a list
        // found again would get them twice.
        if (list is not null)
        {
            list.Tapped -= OnListTapped;
            list.PointerMoved -= OnListPointerMoved;
            list.PointerEntered -= OnListPointerEntered;
        }

        list = e.NameScope.Find<ListBox>(ListPart);
        search = e.NameScope.Find<TextBox>(SearchPart);

        if (list is not null)
        {
            list.Tapped += OnListTapped;
            list.PointerMoved += OnListPointerMoved;
            list.PointerEntered += OnListPointerEntered;
        }
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // The panel is shared across fields, so it must stop following the previous model or that
        // model's changes would still resize and scroll it.
        if (followed is not null)
        {
            followed.PropertyChanged -= OnModelPropertyChanged;
        }

        followed = Model;

        // Entering the list already under the resting pointer is not a move.
        lastPointer = null;

        if (followed is not null)
        {
            followed.PropertyChanged += OnModelPropertyChanged;
        }

        // A new field may have narrower options, so the width is recomputed from scratch instead
        // of only grown.
        FitWidth(onlyGrow: false);
    }

    private void OnListPointerEntered(object? sender, PointerEventArgs e)
    {
        lastPointer = null;
    }

    private void OnListPointerMoved(object? sender, PointerEventArgs e)
    {
        if (list is null || Model is not { } model)
        {
            return;
        }

        Point position = e.GetPosition(list);

        // The first position after entering is only recorded, so a pointer
        // resting over rows that move beneath it does not count as a move.
        if (lastPointer is not { } previous)
        {
            lastPointer = position;
            return;
        }

        // A repeated event at the same position is not a move.
        if (previous == position)
        {
            return;
        }

        lastPointer = position;

        // Rows already highlighted are skipped, so the model is not asked to highlight them again.
        if (e.Source is not Visual source
            || source.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext is not MultiPickerRow row
            || row.IsHighlighted)
        {
            return;
        }

        // A highlight that follows the pointer is already on screen, so the
        // list is not scrolled for it.
        pointerDriven = true;
        // The flag is reset even if Highlight throws. Otherwise every later keyboard highlight
        // would skip scrolling.
        try
        {
            model.Highlight(row);
        }
        finally
        {
            pointerDriven = false;
        }
    }

    private void OnModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(MultiPickerModel.HighlightedIndex))
        {
            // Keeps an option highlighted from the keyboard in view.
            if (!pointerDriven && followed is { HighlightedIndex: >= 0 and var index })
            {
                list?.ScrollIntoView(index);
            }

            return;
        }

        if (e.PropertyName == nameof(MultiPickerModel.WidthCandidates))
        {
            FitWidth(onlyGrow: true);
        }
    }

    // Sizes the panel to its longest option rather than to its layout desire.
    //
    // While the panel is visible it is only ever made wider, so the one shared
    // panel does not shrink under the rows it is already showing.
    //
    // Measured rather than laid out, with the control's own font family and the
    // theme's body and caption sizes.
    private void FitWidth(bool onlyGrow)
    {
        if (Model is not { } model)
        {
            return;
        }

        double bodySize = SizeOf("BrarivanFontBody", 14d);
        double captionSize = SizeOf("BrarivanFontCaption", 12d);
        Typeface titleTypeface = new(FontFamily, weight: FontWeight.SemiBold);
        Typeface captionTypeface = new(FontFamily);

        double widest = 0;
        foreach (PickerOption candidate in model.WidthCandidates)
        {
            // For example, a title 100 wide with a detail 200 wide gives 40 + 100 + 8, plus the
            // detail capped at 140, plus 12, so 300. Adding 36 for the list chrome makes 336.
            double row = TickColumn
                         + TextWidth(candidate.Title, titleTypeface, bodySize)
                         + TitleGap;

            if (candidate.HasDetail)
            {
                // The detail beside the title is capped at its column's maximum width.
                double beside = System.Math.Min(TextWidth(candidate.Detail, captionTypeface, captionSize), DetailMaxWidth);
                row += beside + TrailingEdge;
            }

            if (candidate.HasTrailing)
            {
                row += TextWidth(candidate.Trailing, captionTypeface, captionSize) + TrailingEdge;
            }

            widest = System.Math.Max(widest, row);
        }

        // Rounded up to a whole unit so the longest text is not clipped by a fraction.
        double wanted = System.Math.Ceiling(widest + ListChrome);
        // An unset Width is NaN and is replaced outright. Only a visible panel that already has a
        // width keeps the larger of the two.
        Width = onlyGrow && IsEffectivelyVisible && !double.IsNaN(Width) ? System.Math.Max(Width, wanted) : wanted;
    }

    private double SizeOf(string key, double fallback)
    {
        // A missing resource, or one that is not a double, falls back to the given size.
        return this.TryFindResource(key, ActualThemeVariant, out object? resource) && resource is double size ? size : fallback;
    }

    private static double TextWidth(string text, Typeface typeface, double size)
    {
        return text.Length == 0
            ? 0
            : new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, Brushes.Black).Width;
    }

    private void OnListTapped(object? sender, TappedEventArgs e)
    {
        if (Model is { } model && e.Source is Visual source && source.FindAncestorOfType<ListBoxItem>(includeSelf: true)?.DataContext is MultiPickerRow row)
        {
            // The tapped row becomes the highlighted one, so the keyboard
            // continues from it.
            model.Highlight(row);
            model.Toggle(row);
            e.Handled = true;
        }
    }

    private void OnClick(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model || e.Source is not Button button)
        {
            return;
        }

        if (button.Name == ClearPart)
        {
            model.ClearAll();
            e.Handled = true;
            return;
        }

        if (button.Name == DonePart)
        {
            RaiseEvent(new RoutedEventArgs(PopoverLayer.CloseRequestedEvent));
            e.Handled = true;
            return;
        }

        if (button.Name == ActionPart)
        {
            model.RequestAction();
            e.Handled = true;
        }
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Down:
                model.Move(1);
                e.Handled = true;
                break;

            case Key.Up:
                model.Move(-1);
                e.Handled = true;
                break;

            // Enter on a focused button is left to that button, so it clicks instead of toggling
            // the highlighted row.
            case Key.Enter when e.Source is not Button:
                model.ToggleHighlighted();
                e.Handled = true;
                break;

            case Key.Escape:
                RaiseEvent(new RoutedEventArgs(PopoverLayer.CloseRequestedEvent));
                e.Handled = true;
                break;
        }
    }
}
