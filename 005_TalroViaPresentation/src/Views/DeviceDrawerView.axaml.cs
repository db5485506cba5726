/*
 * Code-behind for a drawer that forwards a save shortcut and button clicks to the
 * DeviceDrawerViewModel held in DataContext, passing each save or copy task to
 * SerialNumbersPageView.Observe.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.SerialNumberTracking)]
public sealed partial class DeviceDrawerView : UserControl
{
    public DeviceDrawerView()
    {
        InitializeComponent();
        // Tunnel routing runs this handler before the focused child control's own handlers, so the
        // save shortcut works while a text box has focus.
        AddHandler(KeyDownEvent, OnKeyDown, RoutingStrategies.Tunnel, handledEventsToo: false);
    }

    /// <summary>
    /// Null when DataContext is unset or holds another type, so each handler checks for null first.
    /// </summary>
    private DeviceDrawerViewModel? Model => DataContext as DeviceDrawerViewModel;

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Handled) return;
        var model = Model;
        // Skips saving while the drawer is closed or not visible on screen.
        if (model is not { IsOpen: true } || !IsEffectivelyVisible) return;
        if (model.PageKeys.Matches(SalesCommand.PageSave, e))
        {
            // Marking the event handled stops the focused control from also acting on the key.
            e.Handled = true;
            SerialNumbersPageView.Observe(model.SaveAsync());
        }
    }

    private void OnPrimary(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) SerialNumbersPageView.Observe(model.SaveAsync());
    }

    private void OnSecondary(object? sender, RoutedEventArgs e) => Model?.RequestClose();

    private void OnCopyDetails(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is not null) SerialNumbersPageView.Observe(
            model.CopyDetailsAsync(text => CopyToClipboard.WriteAsync(this, text)));
    }

    private void OnCloseRequested(object? sender, RoutedEventArgs e) => Model?.RequestClose();
}
