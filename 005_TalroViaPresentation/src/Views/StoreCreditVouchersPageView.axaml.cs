/*
 * Code-behind for the store credit voucher page that forwards UI events to the view model held in
 * DataContext. Each handler reads that view model once and does nothing when it is absent.
 * Synchronous actions are called directly, and task-returning ones are passed to ViewTasks.Observe
 * instead of being awaited, so handlers return at once.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Views;

[EditionFeature(Feature.StoreCredit)]
public sealed partial class StoreCreditVouchersPageView : UserControl
{
    private StoreCreditVouchersPageViewModel? watched;
    private bool editWasOpen;
    private bool revokeWasOpen;

    public StoreCreditVouchersPageView() => InitializeComponent();

    /// <summary>
    /// Null whenever DataContext is unset or holds another type, which is why every handler checks
    /// it before acting.
    /// </summary>
    private StoreCreditVouchersPageViewModel? Model => DataContext as StoreCreditVouchersPageViewModel;

    /// <summary>
    /// Lets event handlers start view-model work without awaiting it.
    /// </summary>
    private static void Observe(Task running) => ViewTasks.Observe(running);

    /// <summary>
    /// Posted at Loaded priority so focusing the search bar is deferred rather than done inside the
    /// raising event.
    /// </summary>
    private void OnFindFocusRequested(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(ListBar.FocusSearch, Avalonia.Threading.DispatcherPriority.Loaded);

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Keys a child control already consumed are left alone.
        if (e.Handled) return;
        var model = Model;
        if (model is null) return;
        // Only an unmodified Escape qualifies, so Shift+Escape is ignored; the key stays unhandled
        // and keeps bubbling when Escape returns false.
        if (e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None) e.Handled = model.Escape();
    }

    /// <summary>
    /// Unlike the key path, the result of Escape is ignored here.
    /// </summary>
    private void OnDismiss(object? sender, RoutedEventArgs e) => Model?.Escape();

    private void OnSearchCommitted(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.SearchAsync());
    }

    private void OnScanButton(object? sender, RoutedEventArgs e) => Model?.BeginScan();

    private void OnRowInvoked(object? sender, BrarivanTableItemInvokedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        // Items that are not voucher rows are ignored; a row is opened by its Uid.
        if (e.Item is VoucherRowViewModel row) Observe(model.OpenAsync(row.Uid));
    }

    private void OnPrint(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.PrintAsync());
    }

    private void OnShare(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.ShareAsync());
    }

    private void OnBeginEdit(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.BeginEditAsync());
    }

    private void OnBeginRevoke(object? sender, RoutedEventArgs e) => Model?.BeginRevoke();

    private void OnBack(object? sender, RoutedEventArgs e) => Model?.RequestBack();

    private void OnDetailClose(object? sender, RoutedEventArgs e) => Model?.CloseDetail();

    private void OnSaveEdit(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.SaveEditAsync());
    }

    private void OnConfirmRevoke(object? sender, RoutedEventArgs e)
    {
        var model = Model;
        if (model is null) return;
        Observe(model.ConfirmRevokeAsync());
    }

    private void FocusEditHolder() => FocusInside(EditHolderBox);
}
