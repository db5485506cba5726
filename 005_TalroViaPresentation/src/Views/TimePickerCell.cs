using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using System;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace TalroVia.Presentation.Views;

/// <summary>One cell of the time picker's hour and minute wheels: the number, its weight, and a ring while it is
/// the chosen one. Space or a click chooses.</summary>
public sealed partial class TimePickerCell : Control
{
    /// <summary>The routed event <see cref="Click"/> rides.</summary>
    public static readonly RoutedEvent<RoutedEventArgs> ClickEvent =
        RoutedEvent.Register<TimePickerCell, RoutedEventArgs>(nameof(Click), RoutingStrategies.Bubble);

    /// <summary>
    /// Only the height is asked for; width 0 lets the wheel's layout decide how wide a cell is.
    /// </summary>
    private const double CellHeight = 34;
    private const double RingThickness = 2;

    private string text = string.Empty;
    private bool isChosen;
    private bool hovered;
    private bool pressed;

    // The laid-out text, rebuilt when the reading moves rather than on every frame.
    private FormattedText? label;
    /// <summary>
    /// These hold the inputs the cached label was built from; a change in any of them means the
    /// label is rebuilt, otherwise it is reused.
    /// </summary>
    private string? labelText;
    private IBrush? labelBrush;
    private FontWeight labelWeight;
    private double labelSize;
    private FontFamily? labelFamily;

    /// <inheritdoc cref="ClickEvent"/>
    public event EventHandler<RoutedEventArgs> Click
    {
        add => AddHandler(ClickEvent, value);
        remove => RemoveHandler(ClickEvent, value);
    }

    /// <summary>The number the cell shows, two digits.</summary>
    public string Text => text;

    /// <summary>Whether the cell is the chosen one.</summary>
    public bool IsChosen => isChosen;

    /// <inheritdoc/>
    protected override Size MeasureOverride(Size availableSize) => new(0, CellHeight);

    public TimePickerCell()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
    }

    /// <summary>Writes the cell's reading and whether it is the chosen one; only a change redraws it.</summary>
    public void Set(string value, bool chosen)
    {
        if (text == value && isChosen == chosen)
            return;
        text = value;
        isChosen = chosen;
        InvalidateVisual();
    }

    /// <summary>Chooses this cell: the picker hears it as a click.</summary>
    public void Choose() => RaiseEvent(new RoutedEventArgs(ClickEvent) { Source = this });

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Space)
        {
            pressed = true;
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None)
        {
            Choose();
            e.Handled = true;
        }
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        hovered = true;
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        hovered = false;
        pressed = false;
        InvalidateVisual();
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (e.InitialPressMouseButton == MouseButton.Left && hovered)
        {
            Choose();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Draws the reading in a pill: filled for the chosen cell, shaded on hover, ringed while it has the keyboard;
    /// colours come from the picker's shared day palette.
    /// </summary>
    public override void Render(DrawingContext context)
    {
        if (DurationDayCell.GetPalette(this) is not { } palette || text.Length == 0)
            return;

        var pill = new Rect(Bounds.Size).Deflate(new Thickness(2, 0));
        if (isChosen)
            context.DrawRectangle(palette.Primary, null, new RoundedRect(pill, palette.DiscRadius));
        else if (hovered)
            context.DrawRectangle(palette.Hover, null, new RoundedRect(pill, palette.DiscRadius));
        if (IsKeyboardFocusWithin)
            context.DrawRectangle(null, new Pen(palette.Primary, RingThickness), new RoundedRect(pill.Deflate(RingThickness / 2), palette.DiscRadius));

        var brush = isChosen ? palette.OnPrimary : palette.Text;
        var weight = isChosen ? FontWeight.SemiBold : FontWeight.Normal;
        var family = TextElement.GetFontFamily(this);
        // The laid-out text is rebuilt only when what it shows changes.
        if (label is null || labelText != text || labelBrush != brush || labelWeight != weight
            || labelSize != palette.FontSize || !ReferenceEquals(labelFamily, family))
        {
            label = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(family, weight: weight), palette.FontSize, brush);
            labelText = text;
            labelBrush = brush;
            labelWeight = weight;
            labelSize = palette.FontSize;
            labelFamily = family;
        }

        context.DrawText(label, new Point(
            pill.X + Math.Round((pill.Width - Math.Ceiling(label.Width)) / 2),
            pill.Y + Math.Round((pill.Height - Math.Ceiling(label.Height)) / 2)));
    }

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new TimePickerCellPeer(this);

    private sealed partial class TimePickerCellPeer : ControlAutomationPeer, IInvokeProvider
    {
        private TimePickerCell cell;

        public TimePickerCellPeer(TimePickerCell cell)
            : base(cell)
        {
            this.cell = cell;
        }

        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;

        protected override string? GetNameCore()
        {
            // An explicit automation name wins; without one, readers announce the cell's own
            // two-digit number.
            string? name = AutomationProperties.GetName(cell);
            return string.IsNullOrEmpty(name) ? cell.text : name;
        }

        protected override string? GetClassNameCore() => "TimePickerCell";

        /// <summary>
        /// Invoking through automation chooses directly, the same as a click or Space.
        /// </summary>
        void IInvokeProvider.Invoke() => cell.Choose();
    }

    /// <inheritdoc/>
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Choosing waits for the key to come up and only fires if the press began on this cell, so
        // a Space pressed elsewhere and released here chooses nothing.
        if (e.Key == Key.Space && pressed)
        {
            pressed = false;
            Choose();
            e.Handled = true;
        }
    }

    /// <inheritdoc/>
    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        // Redrawn so the focus look follows keyboard focus.
        InvalidateVisual();
    }

    /// <inheritdoc/>
    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        // Redrawn so the focus look clears when focus leaves.
        InvalidateVisual();
    }
}
