using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// One brand / model group of the <b>Add Serial Numbers</b> page.
/// Wires the code boxes (Enter moves to the card's second box or on to the next scan), the row delete,
/// the row status mark, the group's remove, and the paste panel.
/// </summary>
public sealed partial class DeviceGroupView : UserControl
{
    private DeviceGroupViewModel? Group => DataContext as DeviceGroupViewModel;

    /// <summary>The page hosting this group (an ancestor); may be null in design.</summary>
    private AddSerialsViewModel? Page =>
        this.FindAncestorOfType<AddSerialsView>()?.DataContext as AddSerialsViewModel;

    public DeviceGroupView()
    {
        InitializeComponent();

        // The boxes raise Committed on Enter; leaving an unchecked card's box completes that card.
        AddHandler(DeviceCodeBox.CommittedEvent, OnCodeCommitted, RoutingStrategies.Bubble | RoutingStrategies.Direct);
        AddHandler(InputElement.LostFocusEvent, OnLostFocus, RoutingStrategies.Bubble);
    }

    /// <summary>
    /// A box committed its Enter. From the SCAN box it promotes the scan to a card, then moves to the card's
    /// second box, or completes the row and returns to the scan box. From a card's serial box it moves to the
    /// second box when the card shows one; otherwise the row is completed and focus returns to the scan box.
    /// </summary>
    private void OnCodeCommitted(object? sender, RoutedEventArgs e)
    {
        var group = Group;
        // Without a hosting page, as in design, the event is left unhandled and nothing happens.
        if (group == null || Page is not { } page || e.Source is not DeviceCodeBox box) return;
        // Marked handled here so Enter stops at this group, even when nothing gets promoted below.
        e.Handled = true;

        if (box.Name == "ScanBox")
        {
            var row = group.PromoteScan();
            // Focus stays in the scan box when there is nothing to promote.
            if (row == null) return;                                  // nothing to promote
            ScrollToEnd();
            if (group.ShowsSecond)
                FocusBox(row, "second");                              // the card's second IMEI is next
            else
            {
                // Completion runs without being awaited, so focus returns to the scan box at once.
                SerialNumbersPageView.Observe(page.CompleteRowAsync());  // one IMEI: row done -> next scan
                this.FindControl<DeviceCodeBox>("ScanBox")?.Focus();
            }
            return;
        }

        if (box.DataContext is not DeviceRowViewModel target) return;

        // Any box other than the serial one, such as the second box, finishes the card.
        if (box.Tag as string == "serial" && target.ShowsSecond)
            FocusBox(target, "second");                               // dual IMEI: set the second now
        else
        {
            SerialNumbersPageView.Observe(page.CompleteRowAsync());      // the card is full -> next scan
            this.FindControl<DeviceCodeBox>("ScanBox")?.Focus();
        }
    }

    /// <summary>
    /// Leaving a code box of an unchecked card completes the row, unless focus moved on to another box of the
    /// same card.
    /// </summary>
    private void OnLostFocus(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not DeviceCodeBox box || box.Name == "ScanBox") return;
        // Only unchecked cards complete on leave, so leaving a card already checked starts no new
        // completion.
        if (box.DataContext is not DeviceRowViewModel row || row.State != DeviceRowState.Unchecked) return;
        if (Page is not { } page) return;

        // LostFocus fires before the next element takes focus, so the check waits at Background
        // priority until the new focus is known.
        Dispatcher.UIThread.Post(() =>
        {
            var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as DeviceCodeBox;
            // Moving between the serial and second boxes of the same card keeps the row open; any
            // other destination, including no focused box, completes it.
            if (focused?.DataContext is DeviceRowViewModel next && ReferenceEquals(next, box.DataContext))
                return;                                               // still inside the same card
            SerialNumbersPageView.Observe(page.CompleteRowAsync());
        }, DispatcherPriority.Background);
    }

    /// <summary>Scrolls the device list to its end, for a newly promoted card.</summary>
    private void ScrollToEnd() =>
        this.FindControl<ItemsControl>("Rows")
            ?.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.ScrollToEnd();

    /// <summary>
    /// Moves focus into a freshly bound code box once the layout has applied its latest values.
    /// </summary>
    private void FocusBox(DeviceRowViewModel row, string tag) =>
        Dispatcher.UIThread.Post(() =>
            (this.GetVisualDescendants().OfType<DeviceCodeBox>()
                .FirstOrDefault(b => b.Tag as string == tag && b.DataContext == row))?.Focus(),
            DispatcherPriority.Loaded);

    /// <summary>
    /// Brings a card into view and, once the layout has run, focuses the requested box of it.
    /// </summary>
    internal void FocusRow(DeviceRowViewModel? row, DeviceFocusBox box, InputField field)
    {
        var rows = this.FindControl<ItemsControl>("Rows");
        if (row != null && Group is { } group && rows != null)
        {
            var index = group.Rows.IndexOf(row);
            // A row not in this group gives -1, which skips the scroll but still runs the focus
            // step.
            if (index >= 0) rows.ScrollIntoView(index);               // bring the working card into view
        }
        // Posted at Loaded so ScrollIntoView can realize the card's container before its box is
        // asked to focus.
        Dispatcher.UIThread.Post(() =>
        {
            // Falls back to the given field when no row is passed or the row has no box for the
            // request.
            var target = row?.BoxFor(box) ?? field;
            target.RequestFocus();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Removes the whole group through the page.</summary>
    private void OnRemoveGroup(object? sender, RoutedEventArgs e)
    {
        if (Group is { } group) Page?.RequestRemoveGroup(group);
    }

    /// <summary>The row's red delete removes it through the page.</summary>
    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        if ((sender as Control)?.DataContext is DeviceRowViewModel row)
            Page?.RemoveRow(row);
    }

    /// <summary>
    /// A fact picked on the group or a row (the condition, the locks tick) completes the rows, as leaving a code box does.
    /// </summary>
    private void OnFactPicked(object? sender, RoutedEventArgs e)
    {
        if (Page is { } page) SerialNumbersPageView.Observe(page.CompleteRowAsync());
    }

    /// <summary>
    /// A row's status mark asks the page for a decision when the row needs one.
    /// </summary>
    private void OnStatusPressed(object? sender, PointerPressedEventArgs e)
    {
        if ((sender as Control)?.DataContext is DeviceRowViewModel { NeedsDecision: true } row)
            Page?.DecideRow(row);
    }

    /// <summary>Paste & Add's CHECK button validates the pasted lines.</summary>
    private void OnPasteCheck(object? sender, RoutedEventArgs e)
    {
        if (Group is { } group) SerialNumbersPageView.Observe(group.Paste.CheckAsync());
    }

    /// <summary>Paste & Add's ADD button appends the batch's ready lines as rows.</summary>
    private void OnPasteAdd(object? sender, RoutedEventArgs e) => Group?.Paste.AddReady();

    /// <summary>
    /// A pasted line's mark asks the page for a decision when the line needs one.
    /// </summary>
    private void OnPasteLinePressed(object? sender, PointerPressedEventArgs e)
    {
        if (Group is not { } group) return;
        if ((sender as Control)?.DataContext is DevicePasteLine { NeedsDecision: true } line)
            Page?.DecideLine(line, group.Paste);
    }

    /// <summary>
    /// Checks the pasted lines when the group is in paste mode and reports true; false otherwise.
    /// </summary>
    internal bool CheckPaste()
    {
        // Returns false without starting a check when there is no group or it is not in paste
        // mode.
        if (Group is not { IsPasteMode: true } group) return false;
        SerialNumbersPageView.Observe(group.Paste.CheckAsync());
        return true;
    }
}
