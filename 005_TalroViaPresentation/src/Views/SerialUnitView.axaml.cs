/*
 * Code-behind for a view bound to a SerialUnitViewModel. Its button handlers forward to the model,
 * and asynchronous ones pass their task to SerialNumbersPageView.Observe. On every data context
 * change it moves its FocusRequested subscription to the new completion model, so that model can
 * move keyboard focus to the price box.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

/// <summary>A single serial's life and its control centre.</summary>
[EditionFeature(Feature.SalesBusiness)]
public sealed partial class SerialUnitView : UserControl
{
    /// <summary>
    /// The completion model currently subscribed to. It is kept so the handler can be removed from
    /// the old model when the data context changes, leaving no stale subscription behind.
    /// </summary>
    private DeviceCompletionViewModel? attached;

    private void Attach()
    {
        if (attached is not null) attached.FocusRequested -= OnFocusPrice;
        // This becomes null when the new data context is not a SerialUnitViewModel, and then
        // nothing is subscribed.
        attached = Model?.Completion;
        if (attached is not null)
        {
            // Subscribe BEFORE the immediate check so a strip already waiting at the price field is focused right away.
            attached.FocusRequested += OnFocusPrice;
            if (attached.IsVisible) OnFocusPrice(attached, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Focus is posted at Loaded priority rather than set inline, so it is applied after pending
    /// layout work, when the price box can take focus.
    /// </summary>
    private void OnFocusPrice(object? sender, EventArgs e)
        => Dispatcher.UIThread.Post(() => CompletePriceBox.Focus(NavigationMethod.Tab), DispatcherPriority.Loaded);

    private SerialUnitViewModel? Model => DataContext as SerialUnitViewModel;

    public SerialUnitView()
    {
        InitializeComponent();
        // Attach runs on every data context change, including the first assignment after
        // construction.
        DataContextChanged += (_, _) => Attach();
    }

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.Back();

    private void OnEdit(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) SerialNumbersPageView.Observe(model.BeginEditAsync());
    }

    private void OnCheck(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) SerialNumbersPageView.Observe(model.BeginCheckAsync());
    }

    private void OnSavePrice(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) SerialNumbersPageView.Observe(model.Completion.SaveAsync());
    }

    private void OnCompleteProduct(object? sender, RoutedEventArgs e) => Model?.Completion.CompleteProduct();

    private void OnInstalledOn(object? sender, RoutedEventArgs e) => Model?.BeginInstalledOn();

    private void OnWriteOff(object? sender, RoutedEventArgs e) => Model?.WriteOff();

    private void OnPrintLabel(object? sender, RoutedEventArgs e) => Model?.PrintLabel();

    private void OnCopyDetails(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model)
            SerialNumbersPageView.Observe(model.CopyDetailsAsync(text => CopyToClipboard.WriteAsync(this, text)));
    }

    private void OnOlder(object? sender, RoutedEventArgs e)
    {
        if (Model is { } model) SerialNumbersPageView.Observe(model.LoadOlderAsync());
    }

    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Back();
}
