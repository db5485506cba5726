using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Automation.Provider;
using Avalonia.Controls;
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

    /// <inheritdoc/>
    protected override AutomationPeer OnCreateAutomationPeer() => new TimePickerCellPeer(this);

    private sealed partial class TimePickerCellPeer : ControlAutomationPeer, IInvokeProvider
    {
        private TimePickerCell cell;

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
