/*
 * Routes key presses, commits and button clicks from the capture panel into its view model, then
 * decides where keyboard focus goes next. The view model is read from DataContext on each call,
 * and its Opened event is re-subscribed whenever DataContext changes. Async model work (PutAsync,
 * JudgeAsync) is started and passed to Observe rather than awaited, so handlers return at once.
 * Focus moves are posted at Loaded priority so they run after the affected visuals have been laid
 * out.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TalroVia.Presentation.Views;

// The embedded capture panel, with the table edit, the scanner, the rows and the buttons.
// Enter is handled here (moving through a row's fields, or putting the capture) so each
// page needs no handling of its own.
[EditionFeature(Feature.DeviceRefold)]
public sealed partial class DeviceCapturePanel : UserControl
{
    /// <summary>
    /// Model whose Opened event is currently subscribed, kept so the handler can be detached from
    /// the old model before the new one is attached; without that, a replaced model could still
    /// move focus in this panel.
    /// </summary>
    private DeviceCapturePanelViewModel? followed;

    public DeviceCapturePanel()
    {
        InitializeComponent();
        // Bubble routing lets inner controls handle Enter first, and OnKeyDown skips events
        // already marked handled.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Bubble);
        DataContextChanged += OnDataContextChanged;
    }

    private DeviceCapturePanelViewModel? Model => DataContext as DeviceCapturePanelViewModel;

    private static void Observe(Task running) => SerialNumbersPageView.Observe(running);

    // Each time the panel opens, focus moves to where the action is: the scanner, or the first
    // field of the form when a row is being completed by hand.
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (followed is not null) followed.Opened -= OnOpened;
        followed = Model;
        if (followed is not null) followed.Opened += OnOpened;
    }

    /// <summary>
    /// The model is read again inside the posted action because DataContext may have changed
    /// between posting and running.
    /// </summary>
    private void OnOpened(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        var model = Model;
        if (model is null) return;
        if (model.ShowsForm) FormSerial.Focus();
        else ScanBox.Focus();
    }, DispatcherPriority.Loaded);

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter with any modifier, or while the panel is closed, is left for other handlers.
        if (e.Handled || Model is not { IsOpen: true } model || e.KeyModifiers != KeyModifiers.None) return;
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // In row mode, Enter in a single-line box bound to a row moves to that row's next
            // field; any other source, including a multi-line box or the form, puts the capture.
            if (!model.ShowsForm && e.Source is TextBox { AcceptsReturn: false } box && box.DataContext is DeviceCaptureRowViewModel enterRow)
            {
                FocusAfter(model, enterRow, box);
                return;
            }
            Observe(model.PutAsync());
        }
    }

    private Border? ContainerOf(DeviceCaptureRowViewModel row)
    {
        // Locates the row through the first DeviceCodeBox bound to it, then climbs to the nearest
        // Border with class "row-line"; null when no such box is in the visual tree.
        var anchor = Rows.GetVisualDescendants().OfType<DeviceCodeBox>().FirstOrDefault(box => ReferenceEquals(box.DataContext, row));
        return anchor?.GetVisualAncestors().OfType<Border>().FirstOrDefault(border => border.Classes.Contains("row-line"));
    }

    private List<TextBox> StopsOf(DeviceCaptureRowViewModel row)
    {
        var container = ContainerOf(row);
        return container is null
            ? []
            : container.GetVisualDescendants().OfType<TextBox>()
                .Where(box => box.IsEffectivelyVisible && box.IsEffectivelyEnabled && box.Focusable && !box.IsReadOnly).ToList();
    }

    private void FocusBox(DeviceCaptureRowViewModel row, string tag) => Dispatcher.UIThread.Post(() =>
        Rows.GetVisualDescendants().OfType<DeviceCodeBox>()
            .FirstOrDefault(box => ReferenceEquals(box.DataContext, row) && box.Tag as string == tag)?
            .Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);

    private void FocusAfter(DeviceCapturePanelViewModel model, DeviceCaptureRowViewModel row, TextBox? after)
    {
        var at = model.Rows.IndexOf(row);
        // Scrolling first gives the row a chance to appear in the visual tree before the posted
        // lookup runs.
        if (at >= 0) Rows.ScrollIntoView(at);
        Dispatcher.UIThread.Post(() =>
        {
            var stops = StopsOf(row);
            var index = after is null
                ? stops.FindIndex(box => box is DeviceCodeBox && box.Tag as string == "serial")
                : stops.IndexOf(after);
            // When the anchor is not itself a stop, the stop that contains it, or that it
            // contains, stands in for it.
            if (index < 0 && after is not null)
                index = stops.FindIndex(box => box.GetVisualAncestors().Contains(after) || after.GetVisualAncestors().Contains(box));
            // Example: with stops [serial, second, note] and the anchor on second, index is 1 and
            // next is 2, so note gets focus; with the anchor on note, next is 3, equal to Count,
            // so focus goes to the scanner.
            var next = after is null ? index : index + 1;
            if (index >= 0 && next < stops.Count) stops[next].Focus(NavigationMethod.Tab);
            else ScanBox.Focus(NavigationMethod.Tab);
        }, DispatcherPriority.Loaded);
    }

    private void OnScanCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        e.Handled = true;
        // A non-null row means the scan became a new row to judge and fill in; null means the scan
        // is treated as a request to put the capture.
        var row = model.PromoteScan();
        if (row is not null)
        {
            Observe(model.JudgeAsync());
            FocusAfter(model, row, after: null);   // lands on the new row's serial box
        }
        else Observe(model.PutAsync());
    }

    private void OnCodeCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        e.Handled = true;
        // Judging starts on every commit, before focus moves on.
        Observe(model.JudgeAsync());
        if (e.Source is DeviceCodeBox box)
        {
            // From a serial box whose row shows a second code, focus goes to that second code:
            // FormSecond in form mode, or the row's box tagged "second" otherwise.
            if (box.Tag as string == "serial" && box.DataContext is DeviceCaptureRowViewModel serialRow && serialRow.ShowsSecond)
            {
                if (model.ShowsForm) FormSecond.Focus(NavigationMethod.Tab);
                else FocusBox(serialRow, "second");
                return;
            }
            if (!model.ShowsForm && box.DataContext is DeviceCaptureRowViewModel committedRow)
                FocusAfter(model, committedRow, box);
        }
    }

    private void OnCodeLeft(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        // Leaving a code box re-judges only while the panel is open.
        if (model is { IsOpen: true }) Observe(model.JudgeAsync());
    }

    private void OnRemoveRow(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if (((sender as Control)?.DataContext) is DeviceCaptureRowViewModel row)
        {
            model.RemoveRow(row);
            // Posted so focus lands after the removed row's visuals are gone.
            Dispatcher.UIThread.Post(() => (model.ShowsForm ? FormSerial : ScanBox).Focus(), DispatcherPriority.Loaded);
        }
    }

    private void OnRowAction(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        if (((sender as Control)?.DataContext) is DeviceCaptureRowViewModel row)
            model.TakeAction(row);
    }

    private void OnNoticeAction(object? sender, RoutedEventArgs e) => Model?.TakeNoticeAction();

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnPut(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.PutAsync());
    }
}
