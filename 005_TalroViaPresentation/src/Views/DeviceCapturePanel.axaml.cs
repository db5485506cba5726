using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>
/// The device capture form: one device or a whole trade's worth of rows,
/// with price, minimum price, cost and warranty dates. Everything goes
/// through the view model (`Model`), never an independent source of truth.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed partial class DeviceCapturePanel : UserControl
{
    private DeviceCapturePanelViewModel? followed;

    public DeviceCapturePanel() => InitializeComponent();

    private DeviceCapturePanelViewModel? Model => DataContext as DeviceCapturePanelViewModel;

    /// <summary>
    /// Async work from JudgeAsync and PutAsync is handed off here instead of awaited in the
    /// handler.
    /// </summary>
    private static void Observe(Task running)
    {
        SerialNumbersPageView.Observe(running);
    }

    /// <summary>
    /// Unsubscribes from the previous model before following the new one, so a replaced view model
    /// stops calling OnOpened on this panel.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (followed != null) followed.Opened -= OnOpened;
        followed = Model;
        if (followed != null) followed.Opened += OnOpened;
    }

    private void FocusBox(DeviceCaptureRowViewModel row, string tag)
    {
        // Loaded priority: a template's named parts only exist once the
        // template has been applied.
        Dispatcher.UIThread.Post(() =>
        {
            var scope = TalroVia.Core.Controls.FocusScopeExtensions.FindScope(this)!;
            var box = ItemContainer(row, tag, scope);
            if (box != null)
            {
                box.Focus();
                // Places the caret after the existing text, or at 0 when the text is null.
                if (box is TextBox t) t.CaretIndex = t.Text?.Length ?? 0;
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnSerialCommitted(object? sender, RoutedEventArgs e) => Model?.SerialCommitted();

    private void OnIdentChanged(object? sender, TextChangedEventArgs e) => Model?.IdentChanged();

    private void OnCodeLeft(object? sender, RoutedEventArgs e)
    {
        // Judging only runs while the form is open, so leaving a code box after the form has
        // closed starts no check.
        if (Model is { IsOpen: true } m) Observe(m.JudgeAsync());
    }

    private void OnSerialLost(object? sender, RoutedEventArgs e) => Model?.SerialLost();

    private void OnCostLost(object? sender, RoutedEventArgs e) => Model?.CostLost();

    private void OnRowAction(object? sender, RoutedEventArgs e)
    {
        // The row comes from the clicked control's data context, so the button must sit inside a
        // row template.
        if (Model is { } m && (sender as Control)?.DataContext is DeviceCaptureRowViewModel row)
            m.TakeAction(row);
    }

    private void OnNoticeAction(object? sender, RoutedEventArgs e) => Model?.TakeNoticeAction();

    private void OnCancel(object? sender, RoutedEventArgs e) => Model?.Dismiss();

    private void OnPut(object? sender, RoutedEventArgs e)
    {
        if (Model is { } m) Observe(m.PutAsync());
    }
}
