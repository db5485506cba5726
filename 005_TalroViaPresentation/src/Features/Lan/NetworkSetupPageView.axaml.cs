/*
 * Code-behind for the network setup page that sends button clicks and the Escape key to the view
 * model taken from DataContext, doing nothing when DataContext is not that model. Async view model
 * calls go through Run, which hands the task to ViewTasks.Observe without awaiting it, so each
 * handler returns at once. The pictures timer follows the page's shown and hidden lifecycle. The
 * expiry timer starts when the add dialog opens and stops itself later. Rows and buttons pass
 * their computer id or attention row through the sender's Tag.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Lan;

[EditionFeature(Feature.LanMultiCashier)]
public sealed partial class NetworkSetupPageView : UserControl, IPageViewLifecycle
{
    // Keeps the pairing code's countdown current; it only runs while the add dialog is open.
    private readonly DispatcherTimer expiryTimer = new() { Interval = TimeSpan.FromSeconds(10) };

    // Refreshes the computers' pictures, only while the page is showing.
    private readonly DispatcherTimer picturesTimer = new() { Interval = NetworkSetupPageViewModel.PicturesRefreshInterval };

    public NetworkSetupPageView()
    {
        InitializeComponent();
        // The timer stops itself on the first tick with no model or no open add dialog, so closing
        // the dialog needs no explicit stop, though a tick may still come up to 10 seconds later.
        expiryTimer.Tick += (_, _) =>
        {
            if (Model is { IsAddOpen: true } model) model.RefreshCodeExpiry();
            else expiryTimer.Stop();
        };
    }

    private NetworkSetupPageViewModel? Model => DataContext as NetworkSetupPageViewModel;

    public void OnPageShown(bool firstTime) => picturesTimer.Start();

    public void OnPageHidden() => picturesTimer.Stop();

    private void OnAdd(object? sender, RoutedEventArgs e)
    {
        expiryTimer.Start();
        Run(model => model.OpenAddAsync());
    }

    private void OnNewCode(object? sender, RoutedEventArgs e) => Run(model => model.NewCodeAsync());

    private void OnCloseAdd(object? sender, RoutedEventArgs e) => Model?.CloseAdd();

    private void OnCopyCode(object? sender, RoutedEventArgs e)
    {
        // Copying needs both a code and a clipboard from the top level; if either is missing, the
        // click does nothing.
        if (Model is { HasAddCode: true } model
            && TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard)
        {
            Run(_ => clipboard.SetTextAsync(model.AddCode));
        }
    }

    private void OnOpenComputer(object? sender, RoutedEventArgs e)
    {
        // Only a Guid Tag is used; a sender with any other Tag is ignored.
        if (sender is Control { Tag: Guid id })
        {
            Model?.OpenComputer(id);
        }
    }

    private void OnBackToList(object? sender, RoutedEventArgs e) => Model?.CloseComputer();

    private void OnBeginRemove(object? sender, RoutedEventArgs e) => Model?.BeginRemove();

    private void OnSaveName(object? sender, RoutedEventArgs e) => Model?.SaveName();

    private void OnShowTest(object? sender, RoutedEventArgs e) => Model?.ShowTestTab();

    private void OnTestAgain(object? sender, RoutedEventArgs e) => Run(model => model.TestAgainAsync());

    private void OnSyncNow(object? sender, RoutedEventArgs e) => Run(model => model.SyncNowAsync());

    private void OnExportLog(object? sender, RoutedEventArgs e) => Model?.ExportSyncLog();

    private void OnAllowInWindows(object? sender, RoutedEventArgs e) => Run(model => model.AllowInWindowsAsync());

    private void OnLookForMaster(object? sender, RoutedEventArgs e) => Run(model => model.LookForMasterAsync());

    private void OnForgetAddress(object? sender, RoutedEventArgs e) => Run(model => model.ForgetAddressAsync());

    private void OnBeginSettle(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: NetworkAttentionRow row })
        {
            Model?.BeginSettle(row);
        }
    }

    private void OnConfirmSettle(object? sender, RoutedEventArgs e) => Run(model => model.ConfirmSettleAsync());

    private void OnCancelSettle(object? sender, RoutedEventArgs e) => Model?.CancelSettle();

    private void OnDismissDialog(object? sender, RoutedEventArgs e)
    {
        if (Model is not { } model)
        {
            return;
        }

        // Dismiss checks the add dialog first, then the switch dialog, and cancels a remove only
        // when neither is open.
        if (model.IsAddOpen)
        {
            model.CloseAdd();
        }
        else if (model.SwitchDialog is not null)
        {
            // CancelSwitch receives the opposite of the current WorkWithOthers value.
            model.CancelSwitch(!model.WorkWithOthers);
        }
        else
        {
            model.CancelRemove();
        }
    }

    private void OnKeyDownBubbled(object? sender, KeyEventArgs e)
    {
        // Only a plain, unhandled Escape counts, so Shift+Escape or a key already taken by a child
        // is ignored.
        if (e.Handled || e.Key != Key.Escape || e.KeyModifiers != KeyModifiers.None
            || Model is not { } model)
        {
            return;
        }

        // While a remove or add dialog is open, Escape is left unhandled here and keeps bubbling.
        if (model.IsDetail && !model.IsRemoveOpen && !model.IsAddOpen)
        {
            model.CloseComputer();
            e.Handled = true;
        }
    }

    private void Run(Func<NetworkSetupPageViewModel, Task> action)
    {
        // With no model, the action is never called, so no task is created.
        if (Model is { } model)
        {
            ViewTasks.Observe(action(model));
        }
    }
}
